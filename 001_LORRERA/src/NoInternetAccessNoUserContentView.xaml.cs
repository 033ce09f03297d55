/*
 * Code-behind for a compiled XAML view whose constructor only loads its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class NoInternetAccessNoUserContentView : ContentView
	{
		public NoInternetAccessNoUserContentView()
		{
			InitializeComponent();
		}
	}
}
