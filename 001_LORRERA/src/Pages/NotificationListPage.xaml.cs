/*
 * Code-behind for the notification list page. Assigning its view model registers handlers on two
 * interactions. Each handler shows an alert with the interaction's input text, then completes the
 * interaction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Extensions;
using Plugin.ExternalMaps;
using LORRERA.PageModels;
using Xamvvm;

using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;

namespace LORRERA.Pages
{
    public partial class NotificationListPage : ContentPage, IBasePage<NotificationListPageModel>
    {
        private NotificationListPageModel _ViewModel;
        public NotificationListPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The setter runs Configure, which dereferences the new value, so the model must not be
        /// null.
        /// </summary>
        public NotificationListPageModel ViewModel { get => _ViewModel; set { _ViewModel = value; Configure(); } }
        /// <summary>
        /// This untyped auto-property is separate and does not run Configure.
        /// </summary>
        object IViewFor.ViewModel { get; set; }

        void Configure()
        {
            // Obtem a mensagem informando que os dados nao foram baixados
            ViewModel.OfflineInteraction.RegisterHandler(async (arg) =>
            {
                await DisplayAlert("Lista de Notificações", arg.Input, "OK");
                // Setting the output lets the view model's awaiting Handle call resume after the
                // alert closes.
                arg.SetOutput(Unit.Default);
            });

            // Obtem a mensagem informando erro de conexao
            ViewModel.ConnectionErrorInteraction.RegisterHandler(async (arg) =>
            {
                await DisplayAlert("Lista de Notificações", arg.Input, "OK");
                arg.SetOutput(Unit.Default);
            });
        }
    }
}
