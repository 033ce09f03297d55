/*
 * Handles a request to move the page's visit to a new status. If a different visit is already in
 * progress, the change is blocked, and confirming switches the page to that visit. Otherwise the
 * visit becomes the one in progress. For VISITA_PERDIDA_DESTINATARIO_AUSENTE, the status is
 * applied locally and sent to the service. Failures are logged and shown, and server errors are
 * also pushed as a OneSignal notification before being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ReactiveUI;
using LORRERA.API;
using LORRERA.API.Requests;
using LORRERA.NotificationHub;
using LORRERA.NotificationHub.Types;
using LORRERA.Pages;
using LORRERA.ReactiveCommands;
using LORRERA.Services.Responses;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public partial class UpdateStatusPageModel : LORRERAPageModel
    {
        private async Task<Unit> CurrentStatusChangedCommandAsync(string newStatus)
        {
            // verificar se o chamado atual do app é diferente do chamado do botao atual
            if (AppData.CurrentStats.ChamadoEmAndamento != null &&
                !Visita.Equals(AppData.CurrentStats.ChamadoEmAndamento))
            {
                // Returns without changing any status whether or not the user confirms. Confirming
                // only points Visita at the visit already in progress.
                var confirm = await VisitAlreadyInProgressInteraction.Handle(Unit.Default);

                if (confirm)
                {
                    Visita = AppData.CurrentStats.ChamadoEmAndamento;
                }

                return Unit.Default;
            }

            var antigoStatus = Visita.ID_STATUS_MOBILE;
            // auxStatus collects the old status when the visit has no Anexos, or when Anexos holds
            // a non-null entry for it whose questionnaire is unanswered.
            HashSet<StatusMobile> auxStatus = new HashSet<StatusMobile>();
            // If looking up the old status in Anexos throws KeyNotFoundException, the set stays
            // empty.
            try
            {
                if (Visita.Anexos == null)
                {
                    auxStatus.Add(antigoStatus);
                }
                else if(Visita.Anexos[antigoStatus] != null)
                {
                    if (!Visita.QuestionarioRespondido(antigoStatus))
                    {
                        auxStatus.Add(antigoStatus);
                    }
                }
            }
            catch (KeyNotFoundException)
            {
                // ignored
            }


            // Marked as in progress before the status string is converted, so this happens for
            // every status that reaches this point.
            AppData.CurrentStats.ChamadoEmAndamento = Visita;
            var status = StatusMobileFromString(newStatus);
            var stopWatch = XamvvmIoC.Resolve<Custom_Elements.StopWatchControl.IStopWatch>();

            const string tag = "ALTERACAOSTATUS";
            if (status == StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE)
            {
                Logger.I(tag, $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK DESTINATARIO AUSENTE");

                // The status is set locally and on CurrentStatus before the service call, so the
                // page shows it even if the call then fails.
                AppData.CurrentStats.ChamadoEmAndamento.ID_STATUS_MOBILE = StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE;
                Visita.ID_STATUS_MOBILE = StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE;
                AppData.CurrentStats.ChamadoEmAndamento = Visita;
                CurrentStatus = Visita.ID_STATUS_MOBILE;

                await ShowLoadingModal(async () =>
                {
                    try
                    {
                        await Service.AlteraStatusVisita(Visita.ID_VISITA_TAKI, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE);
                    }
                    catch (Exception e)
                    {
                        Logger.E(tag, e);
                        await (this.GetCurrentPage() as ContentPage).DisplayAlert("Erro", e.ToString(), "Ok");
                        if (e is WebServiceException)
                        {
                            // Condição de erro do servidor
                            Logger.I(tag, $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}][ID-STATUS:{Visita.ID_STATUS_MOBILE}] FALHA NO ERRO DO SERVIDOR: {e}");
                            // Server-side failures also send a push notification to the OneSignal
                            // player ID from AppData.MainPrestadorStructure, with the exception
                            // text in the message. Task.Run is awaited, so sending finishes before
                            // the rethrow.
                            await Task.Run(
                                async () =>
                                {
                                    const string content_text = "Falha ao sincronizar o vídeo. Por favor, recorra ao suporte LORRERA e informe o identificador {0}.";
                                    OneSignalNotificationPostRequest requestBody = new OneSignalNotificationPostRequest(
                                        appId: StaticNotificationHubClient.LORRERA_CUSTOMER_ONESIGNAL_APPID,
                                        includePlayerIDs: AppData.MainPrestadorStructure.ID_PLAYER_ONESIGNAL,
                                        contents: new Dictionary<string, string> {{"en", string.Format(content_text, 
                                        e)}})
                                    {
                                        HeadingsDictionary = new Dictionary<string, string>{{"en", "LORRERA"}},
                                        Data = StaticNotificationHubClient.DBPrestadorAppFalhaRegistroDadosVisitaNotificationMessageType(
                                            sender: "Sender",
                                            idSender: -1,
                                            message: string.Format(content_text, e))
                                    };
                                    await LoadingMethod(APIConstants.OneSignalSendSimpleNotificationURL, requestBody);
                                });
                            // Both branches rethrow, so the exception leaves the loading-modal
                            // lambda after it is logged and shown.
                            throw;
                        }
                        else
                        {
                            throw;
                        }
                    }
                });
            }

            // Statuses other than VISITA_PERDIDA_DESTINATARIO_AUSENTE only mark the visit as in
            // progress here.
            return Unit.Default;
        }
    }
}
