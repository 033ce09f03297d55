/*
 * Code-behind for an Rg.Plugins popup page whose XAML is compiled at build time.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

namespace LORRERA.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ItemsListQuantityPopup : PopupPage
    {
        public ItemsListQuantityPopup()
        {
            // Builds the controls declared in the paired XAML before the page is shown.
            InitializeComponent();
        }
    }
}
