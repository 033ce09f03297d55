/*
 * Code-behind for a people list page: it hides the navigation bar, passes tapped list items to the
 * view model's details command, and registers alert handlers for the offline and connection-error
 * interactions whenever a view model is assigned.
 */
using Rg.Plugins.Popup.Services;
using System; using System.Collections.Generic; using System.Linq; using System.Text; using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ReactiveUI;
using ReactiveUI.XamForms;
using System.Reactive;
using Xamvvm;

namespace LORRERA {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PeoplePage : ContentPage, IBasePage<PeoplePageModel>, IViewFor<PeoplePageModel> {
        private PeoplePageModel _ViewModel;

        public PeoplePage() {
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeComponent();
        }
        public PeoplePageModel ViewModel {
            get => _ViewModel;
            set {
                _ViewModel = value;
                // Configure reads the view model right away, so the value must not be null, and
                // every assignment registers another pair of handlers.
                Configure();
            }
        }
        object IViewFor.ViewModel { get; set; }


        void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e) {
            if (ViewModel!=null) ViewModel.OpenPersonDetailsCommand.Execute(e.SelectedItem);
            // Clearing the selection lets the same row be tapped again.
            ListBoxList.SelectedItem = null;
        }

        private void Configure() {
            // Each handler shows the interaction's input message in an alert and answers with Unit
            // only after the alert is dismissed.
            ViewModel.OfflineInteraction.RegisterHandler(async arg => {
                await DisplayAlert("Lista de Técnicos", arg.Input, "OK");
                arg.SetOutput(Unit.Default);
            });
            ViewModel.ConnectionErrorInteraction.RegisterHandler(async arg => {
                await DisplayAlert("Lista de Técnicos", arg.Input, "OK");
                arg.SetOutput(Unit.Default);
            });
        }
    }
}
