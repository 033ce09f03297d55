/*
 * Xamarin.Forms page for the CheckCPFPageModel that hides its navigation bar and sets the login
 * prompt text from a feature flag.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CheckCPFPage : ReactiveUI.XamForms.ReactiveContentPage<CheckCPFPageModel>, IBasePage<CheckCPFPageModel>
    {
        public CheckCPFPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();

            // The flag is read only once, in the constructor, so changing it later leaves an
            // existing page's text unchanged.
            if (FeatureFlags.Current.AppStoreLoginWorkaround)
            {
                LoginLabel.Text = "Crie seu acesso ou\nfaça login e usufrua\nde todas as facilidades do Lorrera";
            }
            else
            {
                LoginLabel.Text = "Digite seu CPF\npara acessar o sistema";
            }
        }
    }
}
