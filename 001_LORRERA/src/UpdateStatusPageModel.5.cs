using System;
using System.Collections.Generic;
using Xamvvm;
using Xamarin.Forms;
using LORRERA.Services;
using System.Threading.Tasks;
using System.Linq;
using LORRERA.Services.Responses;
using LORRERA.Services.Extensions;
using LORRERA.API;
using LORRERA.API.Models;
using LORRERA.Constants;
using Newtonsoft.Json;
using System.Reactive;

namespace LORRERA
{
    public partial class UpdateStatusPageModel : LORRERAPageModel
    {
        private async Task CheckIfDeslocamentoEvaluate()
        {
            // The remote estimate is requested once; the flag is then cleared, and the returned
            // time is not stored here.
            if (dev.NeedRemoteEstimate)
            {
                var time = await dev.EstimateTime();
                dev.NeedRemoteEstimate = false;
            }
        }

        private async Task ChangeStatusACaminho(int? estimatedTime)
        {
            await dev.ChangeStatusToACaminho(estimatedTime);
            await CacheManager.CacheChamado(dev.Visita);
        }

        private async Task CacheAndSendPhoto(string photo)
        {
            // The photo is cached before sending, so a copy exists even if the upload fails.
            await CacheManager.CacheFile(photo);
            await dev.Service.EnviarFoto(dev.Visita, photo, false);
        }

        private async Task NaoLocalizarChecklist(LORRERA.API.Models.AnexoVisita anexo, Func<Task> doJustBeforeGoingBack = null)
        {
            dev.CurrentNotFoundChecklist = null;
            // This timestamp is used as the event date for every status update sent below.
            anexo.Date = DateTime.Now;

            dev.CurrentStatus = dev.Visita.ID_STATUS_MOBILE;
            dev.AppData.DateEventHappened(dev.Visita.Date);


            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{dev.Visita.ID_CHAMADO}][ID-VISITA:{dev.Visita.ID_VISITA_TAKI}] CLICK DESTINATARIO AUSENTE -> ACEITOU -> ENVIADO PRO CHECKLIST -> FINALIZADO CHECKLIST");

            await dev.ShowLoadingModal(doJustBeforeGoingBack: async () => {

                // Visits other than the current one that share the client's CPFCNPJ and the same
                // address fields (CEP, number, complement, coordinates) are grouped, and only
                // groups with more than one member are kept. The current visit is excluded, so it
                // never appears in the result.
                var allVisitsGroup = dev.AppData.AllItems?.Where(x => x.ID_VISITA_TAKI != dev.Visita.ID_VISITA_TAKI)
                    ?.GroupBy(group => new
                    {
                        group.CHAMADO.CPFCNPJ,
                        group.ENDERECO_VISITA.CEP,
                        group.ENDERECO_VISITA.NUMERO,
                        group.ENDERECO_VISITA.COMPLEMENTO,
                        group.ENDERECO_VISITA.NR_LATITUDE,
                        group.ENDERECO_VISITA.NR_LONGITUDE
                    })
                    ?.Where(group => group.Count() > 1)
                    ?.SelectMany(group => group.ToList())?.ToList();

                // When other matching visits exist, the status update below goes only to them; the
                // current visit gets no UpdateStatusMobile call in this branch. Checklist and
                // photos are still sent for the current visit.
                if (allVisitsGroup != null && allVisitsGroup.Count > 0)
                {
                    await Task.WhenAll(new Task[]
                    {
                        dev.Service.SendChecklist(dev.Visita, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE),
                        dev.Service.SendPhotos(dev.Visita, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE)
                    });

                    List<Task> listAllTasks = new List<Task>();

                    foreach (VisitaPrestador itemForUpdateStatus in allVisitsGroup)
                    {
                        listAllTasks.Add(dev.Service.UpdateStatusMobile(itemForUpdateStatus, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE, anexo.Date, RequestConfig.ThruSyncManager));
                    }

                    // One status update runs per grouped visit, all in parallel, sharing the same
                    // anexo.Date. If any of them fails, WhenAll faults and the cache step below is
                    // skipped.
                    await Task.WhenAll(listAllTasks);

                    await CacheManager.CacheChamado(dev.Visita);
                }
                else
                {
                    // No other visit matches, so checklist, photos and the status update all go
                    // for the current visit alone.
                    await Task.WhenAll(new Task[]
                    {
                        dev.Service.SendChecklist(dev.Visita, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE),
                        dev.Service.SendPhotos(dev.Visita, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE),
                        dev.Service.UpdateStatusMobile(dev.Visita, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE, anexo.Date, RequestConfig.ThruSyncManager)
                    });

                    await CacheManager.CacheChamado(dev.Visita);
                }

            });
            // This runs only after the loading modal's awaited work has returned, and it clears
            // the in-progress call whichever branch was taken.
            dev.AppData.CurrentStats.ChamadoEmAndamento = null;
        }

        private async Task ServicoIniciado(LORRERA.API.Models.AnexoVisita anexo, Func<Task> doJustBeforeGoingBack = null)
        {
            dev.CurrentNotFoundChecklist = null;
            dev.CurrentStatus = dev.Visita.ID_STATUS_MOBILE;
            dev.AppData.DateEventHappened(dev.Visita.Date);


            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{dev.Visita.ID_CHAMADO}][ID-VISITA:{dev.Visita.ID_VISITA_TAKI}] CLICK SERVICO INICIADO -> ACEITOU -> ENVIADO PRO CHECKLIST -> FINALIZADO CHECKLIST");

            await dev.ShowLoadingModal(doJustBeforeGoingBack: async () => {

                await Task.WhenAll(new Task[]
                {
                    dev.Service.SendChecklist(dev.Visita, StatusMobile.SERVICO_INICIADO),
                    dev.Service.SendPhotos(dev.Visita, StatusMobile.SERVICO_INICIADO),
                    dev.Service.UpdateStatusMobile(dev.Visita, StatusMobile.SERVICO_INICIADO, anexo.Date, RequestConfig.ThruSyncManager)
                });

                await CacheManager.CacheChamado(dev.Visita);

            });
        }
    }
}
