// Stand-in for Rg.Plugins.Popup (not served here): PopupPage, a ContentPage that PopupNavigation
// shows as a modal page. The background-click and system-padding settings are kept but have no
// effect without a touch screen.
using System;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    [Flags]
    public enum PaddingSide { Left = 1, Top = 2, Right = 4, Bottom = 8, All = Left | Top | Right | Bottom }

    public class PopupPage : ContentPage
    {
        public bool CloseWhenBackgroundIsClicked { get; set; } = true;
        public Thickness SystemPadding { get; set; }
        public PaddingSide SystemPaddingSides { get; set; } = PaddingSide.All;
    }
}
