/*
 * Code-behind for a Xamarin.Forms page tied to ReviewVisitaPageModel, which hides the navigation
 * bar and applies a shared control template from application resources.
 */
using ReactiveUI;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    [DisableCache]
    public partial class ReviewVisita : ContentPage, IBasePage<ReviewVisitaPageModel>
    {
        public ReviewVisita()
        {
            this.SetValue(NavigationPage.HasNavigationBarProperty, false);
            // A missing resource key throws here, while a non-ControlTemplate value yields null.
            ControlTemplate = Xamarin.Forms.Application.Current.Resources["LORRERABasePageTemplate"] as ControlTemplate;
            InitializeComponent();
        }

        private ReviewVisitaPageModel _ViewModel;

        public ReviewVisitaPageModel ViewModel { get { return _ViewModel; } set { _ViewModel = value; } }
        /// <summary>
        /// This explicit property keeps its own value, separate from the typed ViewModel.
        /// </summary>
        object IViewFor.ViewModel
        {
            get; set;
        }
    }
}
