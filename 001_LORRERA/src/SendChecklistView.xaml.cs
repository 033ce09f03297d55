/*
 * Shows a page with no navigation bar that sets a message label from the visit's mobile status
 * each time the page is activated, reading the status from the bound page model.
 */
using System.Diagnostics.CodeAnalysis;
using ReactiveUI;
using ReactiveUI.XamForms;
using LORRERA.API;

using FFImageLoading;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SendChecklistView : ReactiveContentPage<SendChecklistPageModel>
    {
        public SendChecklistView()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();

            this.Cell.DisableTap();
            this.Cell.DisableOpacity();

            // The label is only set in this activation handler, after the view model is bound, not
            // while the constructor runs.
            this.WhenActivated(obj =>
            {
                this.StartTimer();
            });
        }

        private void StartTimer()
        {
            // If the status matches none of the three checks, the label keeps whatever text it
            // already has.
            if (this.ViewModel.Visita.ID_STATUS_MOBILE == StatusMobile.SERVICO_FINALIZADO)
            {
                this.MessageLabel.Text = "Serviço finalizado com sucesso!";
            }

            if (this.ViewModel.Visita.ID_STATUS_MOBILE == StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO)
            {
                this.MessageLabel.Text = "Serviço finalizado — defeito no produto";
            }

            if (this.ViewModel.Visita.ID_STATUS_MOBILE == StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE)
            {
                this.MessageLabel.Text = "Serviço finalizado — destinatário ausente";
            }
        }
    }
}
