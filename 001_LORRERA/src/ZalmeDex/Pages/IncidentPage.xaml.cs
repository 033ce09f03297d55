/*
 * Page bound to IncidentPageModel that hides the navigation bar, starts the app's geolocation
 * manager five seconds after construction, and clears the model's incident selection whenever the
 * bound text changes.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using ReactiveUI.XamForms;
using LORRERA.ZalmeDex.PageModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;

namespace LORRERA.ZalmeDex.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class IncidentPage : ReactiveContentPage<IncidentPageModel>, IBasePage<IncidentPageModel>
    {
        public IncidentPage()
        {
            // The bar is hidden from construction on, before the XAML content loads.
            NavigationPage.SetHasNavigationBar(this, false);

            InitializeComponent();

            this.WhenActivated(disposable =>
            {
                this.WhenAnyValue(xs => xs.ViewModel).Where(xs => xs != null)
                    .Select(xs => Unit.Default);
            });

            // ContinueWith runs off the UI thread, so the start call is marshalled back to the
            // main thread.
            Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith((arg) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ViewModel.AppData.StartGeolocationManager(this);
                });
            });
        }

        /// <summary>
        /// Any edit to the text discards the earlier selection: the error text is emptied, the
        /// selected incident cleared and the minutes reset to zero.
        /// </summary>
        void Handle_TextChanged(object sender, Xamarin.Forms.TextChangedEventArgs e)
        {
            ViewModel.ChamadoLabelError = "";
            ViewModel.SelectedIncident = null;
            ViewModel.Minutes = 0;
        }
    }
}
