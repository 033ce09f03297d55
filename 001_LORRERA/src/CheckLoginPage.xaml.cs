/*
 * Code-behind for a compiled XAML page with no navigation bar, whose page model lives in a
 * bindable property; setting it also publishes the page's navigation to LORRERAPageModel.
 */
using ReactiveUI;
using ReactiveUI.XamForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;
using System.Reactive.Linq;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CheckLoginPage : ContentPage, IBasePage<CheckLoginPageModel>, IViewFor<CheckLoginPageModel>, IActivatable
    {
        /// <summary>
        /// Backing store for ViewModel; it holds null until a model is assigned.
        /// </summary>
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(nameof(ViewModel), typeof(CheckLoginPageModel), typeof(CheckLoginPage), default(CheckLoginPageModel));

        public CheckLoginPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
        }

        #region IViewFor

        public CheckLoginPageModel ViewModel
        {
            get { return (CheckLoginPageModel)GetValue(ViewModelProperty); }
            set { 
                SetValue(ViewModelProperty, value);
                // This is shared state, so the last page given a model sets the navigation
                // everyone else sees.
                LORRERAPageModel.NavigationPage = this.Navigation;
            }
        }

        object IViewFor.ViewModel { get; set; }

        #endregion


    }
}
