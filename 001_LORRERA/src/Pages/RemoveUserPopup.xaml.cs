/*
 * Shows a confirmation popup whose commands either close every open popup or send a remove-user
 * request through the app's shared web service. The reply's MessageCode picks the status text,
 * then the action area is hidden and the result area with the status is shown.
 */
using System;
using System.Windows.Input;
using Rg.Plugins.Popup.Services;
using LORRERA.Services;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;

namespace LORRERA.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RemoveUserPopup : PopupPage
    {
        WebService Service;
        public ICommand RemoveUserCommand { get; set; }
        public ICommand CloseCommand { get; set; }

        public RemoveUserPopup()
        {
            // Uses the running App's service when there is one; otherwise, such as when
            // Application.Current is null or another type, a new WebService is created.
            Service = Application.Current is App ? ((App)Application.Current).Service : new WebService();

            CloseCommand = ReactiveCommand.Create(async () => await PopupNavigation.Instance.PopAllAsync());

            RemoveUserCommand = ReactiveCommand.Create(async () =>
            {
                Status.IsVisible = false;

                var response = await Service.DoRemoveUserRequest();

                // Only code 1 counts as success; any other value shows the failure text.
                if (response.MessageCode == 1)
                {
                    Status.Text = "A sua solicitação de descadastramento foi enviada com sucesso. Seu acesso será revogado em breve.";
                }
                else
                {
                    Status.Text = "Problema ao tentar enviar sua solicitação, por favor entre em contato com a Central.";
                }

                Actions.IsVisible = false;
                ActionsSuccess.IsVisible = Status.IsVisible = true;
            });

            InitializeComponent();
        }
    }
}
