/*
 * Code-behind for a popup page whose content and layout come entirely from its compiled XAML.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CarouselPopup : PopupPage
    {
        public CarouselPopup()
        {
            InitializeComponent();
        }
    }
}
