// Stand-in for Xamarin.CommunityToolkit (not served here): MediaElement, a view that only holds
// the media it would play (nothing is played in this text host).
using Xamarin.CommunityToolkit.Core;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class MediaElement : View
    {
        public static readonly BindableProperty SourceProperty =
            BindableProperty.Create(nameof(Source), typeof(MediaSource), typeof(MediaElement));

        public MediaSource Source
        {
            get => (MediaSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public bool ShowsPlaybackControls { get; set; }
        public Aspect Aspect { get; set; }
    }
}
