// Stand-in for CardsView's PanCardView.Controls arrows (not served here): an image with a tap gesture that
// moves the enclosing PanCardView.CarouselView one card back (LeftArrowControl) or forward (RightArrowControl).
using Xamarin.Forms;

namespace PanCardView.Controls
{
    public class LeftArrowControl : ContentView
    {
        public static readonly BindableProperty ImageSourceProperty = Arrow.ImageSourceProperty(typeof(LeftArrowControl));

        public LeftArrowControl() => Arrow.Setup(this, -1);

        public ImageSource ImageSource { get => (ImageSource)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
    }

    public class RightArrowControl : ContentView
    {
        public static readonly BindableProperty ImageSourceProperty = Arrow.ImageSourceProperty(typeof(RightArrowControl));

        public RightArrowControl() => Arrow.Setup(this, 1);

        public ImageSource ImageSource { get => (ImageSource)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }
    }

    static class Arrow
    {
        internal static BindableProperty ImageSourceProperty(System.Type owner) =>
            BindableProperty.Create("ImageSource", typeof(ImageSource), owner, null,
                propertyChanged: (b, o, n) => ((Image)((ContentView)b).Content).Source = (ImageSource)n);

        internal static void Setup(ContentView arrow, int step)
        {
            arrow.Content = new Image();
            arrow.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => Move(arrow, step)) });
        }

        static void Move(Element arrow, int step)
        {
            var parent = arrow.Parent;
            while (parent != null && !(parent is CarouselView)) parent = parent.Parent;
            if (!(parent is CarouselView carousel)) return;
            int next = carousel.SelectedIndex + step;
            if (next >= 0 && next < carousel.ItemsCount) carousel.SelectedIndex = next;
        }
    }
}
