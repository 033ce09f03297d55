/*
 * Code-behind for a Xamarin.Forms page that hides its navigation bar and loads its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LORRERAPage : ContentPage
    {

        public LORRERAPage ()
		{
			// The bar setting matters only when the page is hosted in a NavigationPage.
			NavigationPage.SetHasNavigationBar(this, false);
			InitializeComponent ();
		}
    }
}
