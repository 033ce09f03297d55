using System;
using System.Collections.Generic;
using Xamvvm;
using Xamarin.Forms;
using LORRERA.Services;
using System.Threading.Tasks;
using System.Linq;
using LORRERA.Services.Responses;
using LORRERA.Services.Extras;
using LORRERA.API;
using LORRERA.API.Models;
using Newtonsoft.Json;
using System.Reactive;
using System.Reactive.Linq;
using Plugin.Geolocator;

namespace LORRERA
{
    public partial class UpdateStatusPageModel : LORRERAPageModel
    {
        private async Task CheckIfDeslocamentoEvaluate()
        {
            // The remote estimate is requested once; the flag is then cleared, and the returned
            // time, when there is one, becomes Minutes, which SetStatus sends with A_CAMINHO.
            if (NeedRemoteEstimate)
            {
                Minutes = await EstimateTime() ?? Minutes;
                NeedRemoteEstimate = false;
            }
        }

        private async Task ChangeStatusACaminho(int? estimatedTime)
        {
            await ChangeStatusToACaminho(estimatedTime ?? -1);
            await CacheManager.CacheChamado(Visita);
        }

        private async Task CacheAndSendPhoto(string photo)
        {
            // The photo is cached before sending, so a copy exists even if the upload fails.
            await CacheManager.CacheFile(photo);
            await Service.EnviarFoto(Visita, photo, false);
        }

        /// <summary>
        /// Opens the checklist of the status the visit is in; whenFilled runs once it is submitted.
        /// </summary>
        private Task ShowChecklist(StatusMobile status, Func<Task> whenFilled, bool needsClientReview = false, bool needCASReview = false)
        {
            var anexo = Visita.Anexos[status];
            return Push<ChecklistViewModel>(vm =>
            {
                vm.Status = status;
                vm.Fotos = anexo.Fotos;
                vm.Visita = Visita;
                vm.Questionario = anexo.Perguntas;
                vm.NeedsClientReview = needsClientReview;
                vm.NeedCASReview = needCASReview;
                vm.CompletionHandler = async () => await whenFilled();
            });
        }

        private async Task NaoLocalizarChecklist(LORRERA.API.Models.AnexoVisita anexo, Func<Task> doJustBeforeGoingBack = null)
        {
            CurrentNotFoundChecklist = null;
            // This timestamp is used as the event date for every status update sent below.
            anexo.Date = DateTime.Now;

            CurrentStatus = Visita.ID_STATUS_MOBILE;
            AppData.DateEventHappened(Visita.Date);


            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK DESTINATARIO AUSENTE -> ACEITOU -> ENVIADO PRO CHECKLIST -> FINALIZADO CHECKLIST");

            await ShowLoadingModal(async () => {

                // Visits that share the client's CPFCNPJ and the same address fields (CEP, number,
                // complement, coordinates) are grouped, and only the group holding the current
                // visit is kept when it has more than one member. The current visit is included.
                var allVisitsGroup = AppData.AllItems?.Where(x => x.ID_VISITA_TAKI != Visita.ID_VISITA_TAKI)
                    ?.Concat(new[] { Visita })
                    ?.GroupBy(group => new
                    {
                        group.CHAMADO.CPFCNPJ,
                        group.ENDERECO_VISITA.CEP,
                        group.ENDERECO_VISITA.NUMERO,
                        group.ENDERECO_VISITA.COMPLEMENTO,
                        group.ENDERECO_VISITA.NR_LATITUDE,
                        group.ENDERECO_VISITA.NR_LONGITUDE
                    })
                    ?.Where(group => group.Count() > 1 && group.Any(x => x.ID_VISITA_TAKI == Visita.ID_VISITA_TAKI))
                    ?.SelectMany(group => group.ToList())?.ToList();

                // When other matching visits exist, the status update below goes to them and to the
                // current visit. Checklist and photos are still sent for the current visit.
                if (allVisitsGroup != null && allVisitsGroup.Count > 0)
                {
                    await Task.WhenAll(new Task[]
                    {
                        Service.SendChecklist(Visita, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE),
                        Service.SendPhotos(Visita, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE)
                    });

                    List<Task> listAllTasks = new List<Task>();

                    foreach (VisitaPrestador itemForUpdateStatus in allVisitsGroup)
                    {
                        listAllTasks.Add(Service.UpdateStatusMobile(itemForUpdateStatus, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE, anexo.Date, RequestConfig.ThruSyncManager));
                    }

                    // One status update runs per grouped visit, all in parallel, sharing the same
                    // anexo.Date. If any of them fails, WhenAll faults and the cache step below is
                    // skipped.
                    await Task.WhenAll(listAllTasks);

                    await CacheManager.CacheChamado(Visita);
                }
                else
                {
                    // No other visit matches, so checklist, photos and the status update all go
                    // for the current visit alone.
                    await Task.WhenAll(new Task[]
                    {
                        Service.SendChecklist(Visita, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE),
                        Service.SendPhotos(Visita, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE),
                        Service.UpdateStatusMobile(Visita, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE, anexo.Date, RequestConfig.ThruSyncManager)
                    });

                    await CacheManager.CacheChamado(Visita);
                }

            });
            // This runs only after the loading modal's awaited work has returned, and it clears
            // the in-progress call whichever branch was taken.
            AppData.CurrentStats.ChamadoEmAndamento = null;
        }

        private async Task ServicoIniciado(LORRERA.API.Models.AnexoVisita anexo, Func<Task> doJustBeforeGoingBack = null)
        {
            CurrentNotFoundChecklist = null;
            CurrentStatus = Visita.ID_STATUS_MOBILE;
            AppData.DateEventHappened(Visita.Date);


            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK SERVICO INICIADO -> ACEITOU -> ENVIADO PRO CHECKLIST -> FINALIZADO CHECKLIST");

            await ShowLoadingModal(async () => {

                await Task.WhenAll(new Task[]
                {
                    Service.SendChecklist(Visita, StatusMobile.SERVICO_INICIADO),
                    Service.SendPhotos(Visita, StatusMobile.SERVICO_INICIADO),
                    Service.UpdateStatusMobile(Visita, StatusMobile.SERVICO_INICIADO, anexo.Date, RequestConfig.ThruSyncManager)
                });

                await CacheManager.CacheChamado(Visita);

            });
        }

        /// <summary>
        /// Sends the finish together with its checklist and photos, as ServicoIniciado does for the
        /// start, then clears the call in progress.
        /// </summary>
        private async Task Send_STATUS_MOBILE_ID_VISITAFINALIZADAAsync()
        {
            await Task.WhenAll(new Task[]
            {
                Service.SendChecklist(Visita, StatusMobile.SERVICO_FINALIZADO),
                Service.SendPhotos(Visita, StatusMobile.SERVICO_FINALIZADO),
                Service.UpdateStatusMobile(Visita, StatusMobile.SERVICO_FINALIZADO, DateTime.Now, RequestConfig.ThruSyncManager)
            });

            await CacheManager.CacheChamado(Visita);
            AppData.CurrentStats.ChamadoEmAndamento = null;
        }

        /// <summary>
        /// Sends the status alone, dated now, and caches the visit. The visit's local status is
        /// left as the caller set it.
        /// </summary>
        private async Task<Unit> UpdateVisita(StatusMobile status)
        {
            await Service.UpdateStatusMobile(Visita, status, DateTime.Now, RequestConfig.ThruSyncManager);
            await CacheManager.CacheChamado(Visita);
            return Unit.Default;
        }

        /// <summary>
        /// Puts on the way, too, the other visits grouped with this one (same client and address,
        /// the key JSONServices.SetGroupedTasks groups by) that are still DISTRIBUIDO: A_CAMINHO is
        /// sent for each and then set on them. A failed send throws to the caller.
        /// </summary>
        private async Task CompleteGroupedTask()
        {
            object Key(VisitaPrestador v) => new { v.CHAMADO.CPFCNPJ, v.ENDERECO_VISITA.CEP, v.ENDERECO_VISITA.NUMERO,
                v.ENDERECO_VISITA.COMPLEMENTO, v.ENDERECO_VISITA.NR_LATITUDE, v.ENDERECO_VISITA.NR_LONGITUDE };

            var grouped = AppData.AllItems?.Where(x => x.IsGroupedTask && x.ID_STATUS_MOBILE == StatusMobile.DISTRIBUIDO
                                                       && !x.Equals(Visita) && Key(x).Equals(Key(Visita))).ToList()
                          ?? new List<VisitaPrestador>();

            await Task.WhenAll(grouped.Select(x => Service.UpdateStatusMobile(x, StatusMobile.A_CAMINHO, DateTime.Now, RequestConfig.ThruSyncManager)));
            grouped.ForEach(x => x.ID_STATUS_MOBILE = StatusMobile.A_CAMINHO);
        }

        /// <summary>
        /// Arrival estimate in minutes from the ticket server for the last known position, while
        /// the page shows its "estimating" overlay; null without a position or an answer.
        /// </summary>
        private async Task<int?> EstimateTime()
        {
            await TimeEstimateInteraction.Handle(EstimateInteractionStep.RemoteEstimateStart);
            try
            {
                var position = await CrossGeolocator.Current.GetLastKnownLocationAsync();
                return position == null ? null
                    : await TicketRequest.EstimateArrivalInMinutes(Visita, Tuple.Create(position.Latitude, position.Longitude), AppData.CurrentUser);
            }
            finally
            {
                await TimeEstimateInteraction.Handle(EstimateInteractionStep.RemoteEstimateEnd);
            }
        }
    }
}
