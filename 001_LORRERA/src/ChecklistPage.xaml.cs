/*
 * Code-behind for a checklist page bound to ChecklistViewModel. On activation it pushes each new
 * Questionario into the MainChecklist control and resets PhotoView. It shows an alert whenever the
 * view model's incomplete-form interaction fires. It also changes the header label and the submit
 * button text according to the current Status. Pressing back caches the current Visita first, and
 * OpenCamera opens a modal camera page that passes its result string to the caller's callback.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using ReactiveUI;
using ReactiveUI.XamForms;
using LORRERA.API;
using LORRERA.API.ResponseTypes;
using LORRERA.CustomElements;
using LORRERA.Services;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    [DisableCache]
    public partial class ChecklistPage : ReactiveContentPage<ChecklistViewModel>
    {

        protected override bool OnBackButtonPressed()
        {                     
            // A Visita is cached only when one is loaded, and back navigation then continues
            // through the base call.
            if (ViewModel.Visita != null)
            {                
                CacheManager.CacheChamado(ViewModel.Visita);
            }

            return base.OnBackButtonPressed();
        }

        public async void OpenCamera(Action<string> CameraComplete, string PathVideo)
        {
            var cameraPage = new Custom_Elements.CameraRecord.CameraPage();
            cameraPage.SetVideo(PathVideo);
            // The camera page's completion string goes to the caller's callback, and a null
            // callback is skipped.
            cameraPage.CameraCompleted += (o, s) =>
            {
                CameraComplete?.Invoke(s);
            };

            // The page is modal, so the callback runs later, when the camera page raises
            // CameraCompleted, not when this method returns.
            await Navigation.PushModalAsync(cameraPage);
        }

        public ChecklistPage()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            Cell.DisableOpacity();

            PhotoView.Page = this;
            
            this.WhenActivated(_ =>
            {
                 // Null or empty Status values are dropped and the nullable is unwrapped, so the
                 // branches below only see concrete StatusMobile values.
                 var statusChanges = ViewModel
                .WhenAnyValue(x => x.Status)
                .Where(x => x != null && x.HasValue)
                .Select(x => x.Value);
                ViewModel.WhenAnyValue(u => u.Questionario)
                         .SubscribeOn(RxApp.MainThreadScheduler)
                         .Subscribe(u =>
                {
                    MainChecklist.Questions = u;
                    // Each new questionnaire resets the photo view's status along with the
                    // questions.
                    PhotoView.ResetStatus();
                });

               ViewModel.IncompleteFormInteraction.RegisterHandler(arg =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        DisplayAlert("Checklist",
                      "Preencha todos os campos obrigatórios do checklist e adicione entre uma e cinco fotos.", "OK");
                    });
                    // The output is set right away rather than after the alert closes, because the
                    // alert is only queued on the main thread.
                    arg.SetOutput(Unit.Default);
                });

               // A status that matches no branch leaves the label and button text unchanged. The
               // two lost-visit statuses share a label but set different button text.
               statusChanges.SubscribeOn(RxApp.MainThreadScheduler).Subscribe(st =>
               {
                   if (st == StatusMobile.SERVICO_INICIADO)
                   {
                       LabelChecklist.Text = "Preencha os campos do checklist abaixo sobre a pré-visita:";
                       SubmitButton.Text = "ENVIAR";
                   }

                   if (st == StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE)
                   {
                       LabelChecklist.Text = "Preencha os campos do checklist abaixo sobre a visita perdida:";
                       SubmitButton.Text = "ENVIAR";
                   }

                   if (st == StatusMobile.SERVICO_FINALIZADO)
                   {                     
                       LabelChecklist.Text = "Preencha os campos do checklist abaixo para finalizar este serviço e visualizar o próximo.";
                       SubmitButton.Text = "IR PARA RESUMO";
                   }

                   if (st == StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO)
                   {
                       LabelChecklist.Text = "Preencha os campos do checklist abaixo sobre a visita perdida:";
                       SubmitButton.Text = "IR PARA RESUMO";
                   }
               });

            });
        }
    }
}
