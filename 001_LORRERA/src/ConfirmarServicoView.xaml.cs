/*
 * Shows a status line and a confirm button for the VisitaPrestador held as ViewModel. It redraws
 * whenever a new ViewModel is assigned, and callers can redraw on demand through RefreshInterface.
 */
using System;
using System.Reactive.Linq;

using LORRERA.Services.Responses;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

using ReactiveUI;
using ReactiveUI.XamForms;

namespace LORRERA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfirmarServicoView : ReactiveContentView<VisitaPrestador>
    {
        public ConfirmarServicoView()
        {
            InitializeComponent();

            // WhenAnyValue emits the current ViewModel at once and again on every reassignment, so
            // the first render happens here as well.
            this.WhenAnyValue(x => x.ViewModel).Subscribe(UpdateInterface);
        }

        /// <summary>
        /// Property changes inside the same VisitaPrestador instance do not reach the subscription,
        /// which only watches the ViewModel reference, so callers use this to redraw after such
        /// changes.
        /// </summary>
        public void RefreshInterface()
        {
            this.UpdateInterface(this.ViewModel);
        }

        private void UpdateInterface(VisitaPrestador visita)
        {
            // Statuses other than the two below leave this empty, so a non-null visit still shows
            // a visible but blank label.
            string statusText = "";

            if (visita?.Status == API.StatusMobile.A_CAMINHO)
            {
                statusText = $"Status do serviço atual: {AppData.APIStatusToString(visita.Status, visita.IsPerda)}";
            } else if (visita?.Status == API.StatusMobile.SERVICO_INICIADO)
            {
                statusText = $"Status do serviço atual: {AppData.APIStatusToString(visita.Status, visita.IsPerda)}";
            }

            this.ServiceInfoLabel.Text = statusText;

            // With no visit, both controls are hidden. The label text was already cleared above,
            // so nothing stale stays behind.
            if (visita == null)
            {
                this.ServiceInfoLabel.IsVisible = false;
                this.ConfirmarServicoButton.IsVisible = false;
                return;
            } else
            {
                this.ServiceInfoLabel.IsVisible = true;
                this.ConfirmarServicoButton.IsVisible = true;
            }
        }
    }
}
