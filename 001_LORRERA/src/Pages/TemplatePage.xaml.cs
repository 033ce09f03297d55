/*
 * A Xamarin.Forms page whose content is defined in XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace LORRERA.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TemplatePage : ContentPage
    {
        public TemplatePage()
        {
            // Builds the controls declared in the XAML before the page is used.
            InitializeComponent();
        }
    }
}
