/*
 * Code-behind for a Xamarin.Forms view whose layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace LORRERA.CustomElements.Tasks
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Legend : ContentView
    {
        public Legend()
        {
            InitializeComponent();
        }
    }
}
