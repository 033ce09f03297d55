/*
 * Code-behind that builds this content view from its compiled XAML; it holds no other logic.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NoInternetAccessContentView : ContentView
    {
        public NoInternetAccessContentView()
        {
            InitializeComponent();
        }
    }
}
