using ImageCircle.Forms.Plugin.Abstractions;
using Xamarin.Forms;

namespace LORRERA.CustomElements
{
    /// <summary>A round button of the page panel: its image (or Content) in a bordered circle.</summary>
    public class ImageCircleButton : ContentView
    {
        readonly CircleImage circle = new CircleImage();

        public ImageCircleButton() => Content = circle;

        public string Image { get => (circle.Source as FileImageSource)?.File; set => circle.Source = value; }
        public ImageSource ImageSource { get => circle.Source; set => circle.Source = value; }
        public int BorderThickness { get => circle.BorderThickness; set => circle.BorderThickness = value; }
        public Color BorderColor { get => circle.BorderColor; set => circle.BorderColor = value; }
        public Aspect Aspect { get => circle.Aspect; set => circle.Aspect = value; }
    }

    /// <summary>Where the panel's images are embedded.</summary>
    public static class ImageResources
    {
        public const string resource_namespace = "LORRERA.Images.";
    }

    /// <summary>The panel's colours, as hex strings.</summary>
    public static class ColorString
    {
        public static string yellow = "#CBC304";
        public static string lightYellow = "#F4F1B0";
    }

    public static class ExtensionMethods
    {
        /// <summary>A label of an icon glyph followed by a caption.</summary>
        public static Label LabelWithIcon(string icon, string text) =>
            new Label { FormattedText = AppData.LabelWithImage(icon, text, Color.White) };
    }

    public static class ExtensionHelper
    {
        /// <summary>The kind of bar the panel heads: 1 a bar, 3 a restaurant, else a place.</summary>
        public static int currentTipoBarra;
    }

    public partial class PagePanel
    {
        public Color BackIconColor { get; set; }
        public string BackImageUrl { get; set; }
        public Color HelpIconColor { get; set; }
    }
}

namespace LORRERA
{
    /// <summary>The app's main action button, in the given colour.</summary>
    public class MainButton : Button
    {
        public Color Color { get => BackgroundColor; set => BackgroundColor = value; }
    }
}
