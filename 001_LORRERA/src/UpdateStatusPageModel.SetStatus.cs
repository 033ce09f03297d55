/*
 * Validates a requested status change for the current visit against the visit's present status,
 * then applies it locally, on the server and through follow-up screens. A different visit already
 * recorded in AppData.CurrentStats.ChamadoEmAndamento blocks any change. Otherwise the allowed
 * targets are collected from a fixed transition table, and a target is rejected when it is not
 * allowed, when the present status has an unanswered questionnaire, or when grouped tasks are
 * pending. An accepted target records this visit as in progress and then runs its own branch. Each
 * branch follows the order log, confirm, send through UpdateVisita or a related call inside
 * ShowLoadingModal, update Visita.ID_STATUS_MOBILE and CurrentStatus, and open the checklist.
 */
using System;
using System.Reactive;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Flurl.Http;
using PCLStorage;
using Plugin.Connectivity;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;
using LORRERA.Custom_Elements.StopWatchControl;
using LORRERA.FirebaseAnalytics;
using LORRERA.Models;
using LORRERA.Services;
using LORRERA.Services.Api;
using LORRERA.Services.Requests;
using LORRERA.Services.Responses;
using LORRERA.Helpers;
using LORRERA.CustomElements;
using LORRERA.API;

namespace LORRERA
{
        [DisableCache]
        public partial class UpdateStatusPageModel : LORRERAPageModel
        {
            /// <summary>
            /// Returns Unit.Default on every path except the A_CAMINHO send without an estimate,
            /// which returns the loading modal's result; newStatus is a string name converted by
            /// StatusMobileFromString, and rejections surface only through the interactions, never
            /// as exceptions thrown here.
            /// </summary>
            private async Task<Unit> SetStatus(string newStatus)
            {
                // The guard applies only when another visit is in progress; accepting the prompt
                // just switches the page to that visit, and no status change is made either way.
                if (AppData.CurrentStats.ChamadoEmAndamento != null && !Visita.Equals(AppData.CurrentStats.ChamadoEmAndamento))
                {
                    if (await VisitAlreadyInProgressInteraction.Handle(Unit.Default))
                        Visita = AppData.CurrentStats.ChamadoEmAndamento;
                    return Unit.Default;
                }
                else
                {
                    // Despite its name this holds the visit's present status, which serves as the
                    // "from" state for the transition table and for every confirmation check
                    // below.
                    var nextStatus = Visita.ID_STATUS_MOBILE;
                    // A set, so a status added both by the questionnaire check and by the table is
                    // counted once.
                    var requiredStatus = new HashSet<StatusMobile>();
                    try
                    {
                        // With no attachments at all, or with an attachment whose questionnaire is
                        // still unanswered, the present status itself stays selectable; a missing
                        // entry for it ends the try with nothing added.
                        if (Visita.Anexos == null)
                        {
                            requiredStatus.Add(nextStatus);
                        }
                        else
                        {
                            if (Visita.Anexos[nextStatus] != null && !Visita.QuestionarioRespondido(nextStatus))
                            {
                                requiredStatus.Add(nextStatus);
                            }
                        }
                    }
                    catch (KeyNotFoundException)
                    {
                        //Do nothing
                    }

                    // Transition table: for example a visit in A_CAMINHO may go to destinatario
                    // ausente, servico iniciado or em espera, while a status not listed here (such
                    // as SERVICO_FINALIZADO) adds nothing, so only a re-select of it can pass.
                    switch (nextStatus)
                    {
                        case StatusMobile.DISTRIBUIDO:
                            // A technician already on site skips A_CAMINHO and gets the same three
                            // targets that A_CAMINHO offers.
                            if (Visita.TECNICO_NO_LOCAL)
                            {
                                requiredStatus.Add(StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE);
                                requiredStatus.Add((StatusMobile.SERVICO_INICIADO));
                                requiredStatus.Add(StatusMobile.EM_ESPERA_NO_CLIENTE);
                            }
                            else
                            {
                                requiredStatus.Add(StatusMobile.A_CAMINHO);
                            }
                            break;
                        case StatusMobile.A_CAMINHO:
                            requiredStatus.Add(StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE);
                            requiredStatus.Add(StatusMobile.SERVICO_INICIADO);
                            requiredStatus.Add(StatusMobile.EM_ESPERA_NO_CLIENTE);
                            break;
                        case StatusMobile.SERVICO_INICIADO:
                            requiredStatus.Add(StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO);
                            requiredStatus.Add(StatusMobile.SERVICO_FINALIZADO);
                            break;
                        case StatusMobile.EM_ESPERA_NO_CLIENTE:
                            requiredStatus.Add(StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE);
                            requiredStatus.Add(StatusMobile.SERVICO_INICIADO);
                            break;
                    }

                    var newStatusFromString = StatusMobileFromString(newStatus);

                    // For example a visit in SERVICO_INICIADO asking for A_CAMINHO finds only
                    // VISITA_PERDIDA_DEFEITO_PRODUTO and SERVICO_FINALIZADO in the set and is
                    // rejected here.
                    if (!requiredStatus.Contains(newStatusFromString))
                    {
                        await InvalidStatusInteraction.Handle("Essa alteração de status é inválida!");
                        return Unit.Default;
                    }

                    // The form is not submited! AND
                    // The satus is not in the same page!
                    if (newStatusFromString != nextStatus && !Visita.QuestionarioRespondido(nextStatus))
                    {
                        // Re-selecting the present status passes this check, so only leaving a
                        // status requires its questionnaire to be answered.
                        await InvalidStatusInteraction.Handle("Você tem um questionário pendente. Preencha-o antes de alterar o status do chamado.");
                        return Unit.Default;
                    }

                    // The task check runs only when leaving SERVICO_INICIADO on a visit flagged
                    // FL_TAREFAS, and it blocks when IsValidateTask returns false.
                    if (Visita.FL_TAREFAS && newStatusFromString != nextStatus && nextStatus == StatusMobile.SERVICO_INICIADO
                        && !IsValidateTask())
                    {
                        await InvalidStatusInteraction.Handle("Você tem tarefas pendentes. Finalize as tarefas antes de alterar o status.");
                        return Unit.Default;
                    }

                    // This visit is recorded as in progress once the change has passed the checks
                    // above, so a rejected change leaves the visit in progress as it was.
                    AppData.CurrentStats.ChamadoEmAndamento = Visita;

                    // The target's attachment is used below for dating and for the checklist
                    // callbacks.
                    var anexo = Visita.Anexos[newStatusFromString];

                    // The stopwatch is used only by the SERVICO_INICIADO branch, which stops it if
                    // it is running.
                    var stopWatch = XamvvmIoC.Resolve<IStopWatch>();

                    switch (newStatusFromString)
                    {
                        case StatusMobile.A_CAMINHO:

                            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK ACAMINHO");

                            // Deixo nulo para pegar o default. (-1)
                            int? time = null;

                            // A provider photo is required only when a remote estimate is needed
                            // and the visit's corporate client matches
                            // ID_CORPORATE_CLIENT_MUST_HAVE_PICTURE.
                            if (NeedRemoteEstimate && Visita != null && string.Equals(Visita.ID_CLIENTE_CORPORATIVO, ID_CORPORATE_CLIENT_MUST_HAVE_PICTURE))
                            {
                                Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK ACAMINHO - FOTO PRESTADOR");

                                var photo = await LorreraMediaPicker.GetPhotoAsync();

                                // A null or empty photo result cancels the change with a message
                                // before anything is posted.
                                if (string.IsNullOrEmpty(photo))
                                {
                                    await InvalidStatusInteraction.Handle("Necessário foto do prestador!");
                                    return Unit.Default;
                                }

                                await ShowLoadingModal(async () =>
                                {
                                    // The photo is converted to Base64 through the dependency
                                    // service and posted together with the visit's ID_VISITA_TAKI.
                                    await LorreraApiClient.PostFotoAsync(new EtapasFotosRequest { fotoPrestadorBase64 = DependencyService.Get<DorvoLio.Base64Utils.IBase64Converter>().ToBase64(photo), IdVisitaLorrera = Visita.ID_VISITA_TAKI });
                                });
                            }

                            // Grouped tasks are sent only while AppData.HasGroupedTaskDone is
                            // false; any exception from the send shows a message and cancels the
                            // A_CAMINHO change.
                            if (Visita.IsGroupedTask && !AppData.HasGroupedTaskDone) {

                                try {

                                    await ShowLoadingModal(async () => {
                                        
                                        await CompleteGroupedTask();
                                    }
                                );

                            } catch {
                                await InvalidStatusInteraction.Handle("Ocorreu erro no envio de tarefas agrupadas.");
                                return Unit.Default;
                            }
                            }

                            // The travel evaluation runs under its own loading modal before the
                            // status is sent, and only when a remote estimate is needed.
                            if (NeedRemoteEstimate)
                            {
                                await ShowLoadingModal(async () => {
                                    await CheckIfDeslocamentoEvaluate();
                                });
                            }

                            // time is still null here, so estimatedTime always takes Minutes. For
                            // example, Minutes = 25 takes the estimate path, and Minutes = -1
                            // calls UpdateVisita.
                            var estimatedTime = time ?? -1;

                            if (estimatedTime == -1 || !time.HasValue)
                            {
                                estimatedTime = Minutes;
                            }

                            if (estimatedTime == -1)
                            {
                                // Without an estimate the status goes out through UpdateVisita,
                                // and in this path no analytics event is logged and CurrentStatus
                                // is not set here.
                                return await ShowLoadingModal(async () => await UpdateVisita(StatusMobile.A_CAMINHO));
                            }
                            else
                            {
                                Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK ACAMINHO -> TEMPO ESTIMADO");

                                // Analytics and CurrentStatus are updated before
                                // ChangeStatusACaminho sends the estimate.
                                AnalyticsService.LogAlteracaoStatus(nextStatus, StatusMobile.A_CAMINHO);
                                this.CurrentStatus = StatusMobile.A_CAMINHO;


                                // The A_CAMINHO status goes out together with the time estimate.
                                await ShowLoadingModal(async () => { await ChangeStatusACaminho(estimatedTime); });
                            }
                            // Falls through to the final return after the estimate is sent.
                            break;
                        
                        case StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE:

                            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK DESTINATARIO AUSENTE");

                            // Confirmation, dating and the server update happen only when leaving
                            // A_CAMINHO; from DISTRIBUIDO with the technician on site, or from
                            // EM_ESPERA_NO_CLIENTE, the status is changed locally without them.
                            if (nextStatus == StatusMobile.A_CAMINHO)
                            {
                                // Declining returns before any local status change, so the visit
                                // keeps its previous status.
                                if (!await ConfirmStatusChangeInteraction.Handle("Confirma a alteração do status para visita perdida? Você não poderá alterar esse status posteriormente."))
                                {
                                    return Unit.Default;
                                }
                                anexo.Date = DateTime.Now;
                                AnalyticsService.LogAlteracaoStatus(nextStatus, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE);
                                await ShowLoadingModal(async () =>
                                {
                                    await UpdateVisita(StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE);
                                });
                            }

                            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK DESTINATARIO AUSENTE -> ACEITOU");

                            // The missed status is written to both the in-progress record and
                            // Visita before the in-progress record is pointed at Visita again.
                            AppData.CurrentStats.ChamadoEmAndamento.ID_STATUS_MOBILE = StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE;
                            Visita.ID_STATUS_MOBILE = StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE;
                            AppData.CurrentStats.ChamadoEmAndamento = Visita;
                            CurrentStatus = Visita.ID_STATUS_MOBILE;

                            // The missed-visit checklist then calls NaoLocalizarChecklist with the
                            // target's attachment, and the needCASReview flag is passed as true.
                            await ShowChecklist(StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE, () => NaoLocalizarChecklist(anexo), needCASReview: true);
                            return Unit.Default;
                        
                        case StatusMobile.SERVICO_INICIADO:

                            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK SERVICO INICIADO");

                            // Confirmation and UpdateVisita run only from A_CAMINHO. From
                            // DISTRIBUIDO or EM_ESPERA_NO_CLIENTE the start is applied without
                            // asking; the start is dated on every branch.
                            if (nextStatus == StatusMobile.A_CAMINHO)
                            {
                                // Declining returns before the attachment is dated or the status
                                // changes.
                                if (!await ConfirmStatusChangeInteraction.Handle("Confirma o início do serviço? Você não poderá alterar esse status posteriormente."))
                                {
                                    return Unit.Default;
                                }
                                AnalyticsService.LogAlteracaoStatus(nextStatus, StatusMobile.SERVICO_INICIADO);

                                await ShowLoadingModal(async () =>
                                {
                                    await UpdateVisita(StatusMobile.SERVICO_INICIADO);
                                });
                            }

                            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK SERVICO INICIADO -> ACEITOU");
                            anexo.Date = DateTime.Now;
                            AppData.CurrentStats.ChamadoEmAndamento = Visita;
                            // Later transitions (finish or product defect) are computed from
                            // this local status.
                            AppData.CurrentStats.ChamadoEmAndamento.ID_STATUS_MOBILE = Visita.ID_STATUS_MOBILE = StatusMobile.SERVICO_INICIADO;
                            CurrentStatus = Visita.ID_STATUS_MOBILE;

                            // The stopwatch is stopped only if running, so starting service from a
                            // state without a running timer is harmless.
                            if (stopWatch.IsRunning())
                                stopWatch.Stop();

                            // The start checklist is shown and then hands the dated attachment to
                            // ServicoIniciado.
                            await ShowChecklist(StatusMobile.SERVICO_INICIADO, () => ServicoIniciado(anexo));

                            return Unit.Default;
                        
                        case StatusMobile.SERVICO_FINALIZADO:

                            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK SERVICO FINALIZADO");

                            // Confirmation runs only when leaving SERVICO_INICIADO; a re-select of
                            // SERVICO_FINALIZADO with an unanswered questionnaire goes straight to
                            // the checklist again.
                            if (nextStatus == StatusMobile.SERVICO_INICIADO)
                            {

                                var questionOk = true;

                                if (Visita.FL_TAREFAS)
                                {
                                    // On visits flagged FL_TAREFAS, QuestionPhotosOk must return
                                    // true before the finish is confirmed.
                                    questionOk = await QuestionPhotosOk();
                                }

                                if (!questionOk)
                                {
                                    return Unit.Default;
                                }

                                if (!await ConfirmStatusChangeInteraction.Handle("Confirma o término do serviço? Você não poderá alterar esse status posteriormente."))
                                {
                                    return Unit.Default;
                                }
                            }
                            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK SERVICO FINALIZADO -> ACEITOU");
                            AppData.CurrentStats.ChamadoEmAndamento = Visita;

                            AnalyticsService.LogAlteracaoStatus(nextStatus, StatusMobile.SERVICO_FINALIZADO);

                            // The finish is set locally here, while the send to the server waits
                            // for the checklist callback.
                            Visita.ID_STATUS_MOBILE = StatusMobile.SERVICO_FINALIZADO;
                            CurrentStatus = Visita.ID_STATUS_MOBILE;
                            // The finish's checklist, then the client's review and signature; the
                            // finish is sent once the signature is taken.
                            await ShowChecklist(StatusMobile.SERVICO_FINALIZADO, () => ShowLoadingModal(Send_STATUS_MOBILE_ID_VISITAFINALIZADAAsync), needsClientReview: true);

                            return Unit.Default;
                        
                        case StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO:

                            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK PRODUTO DEFEITO");

                            if (nextStatus == StatusMobile.SERVICO_INICIADO)
                            {
                                // As with the finish, confirmation is asked only when leaving
                                // SERVICO_INICIADO.
                                if (!await ConfirmStatusChangeInteraction.Handle("Confirma o término do serviço por problemas no produto? Você não poderá alterar esse status posteriormente."))
                                {
                                    return Unit.Default;
                                }
                            }

                            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK PRODUTO DEFEITO -> ACEITOU");
                            AnalyticsService.LogAlteracaoStatus(nextStatus, StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO);
                            AppData.CurrentStats.ChamadoEmAndamento = Visita;

                            Visita.ID_STATUS_MOBILE = StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO;
                            CurrentStatus = Visita.ID_STATUS_MOBILE;
                            // The defect status reaches the server only through the checklist
                            // callback, which runs UpdateVisita inside a loading modal.
                            await ShowChecklist(StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO, () => ShowLoadingModal(() => UpdateVisita(StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO)), needsClientReview: true);

                            return Unit.Default;

                        case StatusMobile.EM_ESPERA_NO_CLIENTE:

                            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK EM ESPERA");

                            AnalyticsService.LogAlteracaoStatus(nextStatus, StatusMobile.EM_ESPERA_NO_CLIENTE);
                            // The wait start is one timestamp, written to both the
                            // EM_ESPERA_NO_CLIENTE attachment and anexo and then cached with the
                            // visit's ID through CacheDataInicioTempEspera.
                            Visita.Anexos[StatusMobile.EM_ESPERA_NO_CLIENTE].Date = anexo.Date = DateTime.Now;

                            CacheManager.CacheDataInicioTempEspera(new VisitaTempoEspera
                            {
                                IdVisitaLorreRa = Visita.ID_VISITA_TAKI,
                                DataInicioTempEspera = anexo.Date
                            });

                            // The visit waits at the client here as on the server: the wait
                            // stopwatch resumes from the cached start, the allowed next steps are
                            // start or missed visit, and ClientArrived shows the waiting state.
                            AppData.CurrentStats.ChamadoEmAndamento.ID_STATUS_MOBILE = Visita.ID_STATUS_MOBILE = StatusMobile.EM_ESPERA_NO_CLIENTE;
                            AppData.CurrentStats.ChamadoEmAndamento = Visita;
                            this.CurrentStatus = StatusMobile.EM_ESPERA_NO_CLIENTE;

                            // Setting ClientArrived to WAITING switches the status component to
                            // its waiting state.
                            ClientArrived = UpdateStatusComponent.UpdateStatusWaitingStateEnum.WAITING;

                            // The server is updated last, after the local status, cache and
                            // waiting state are already set.
                            await ShowLoadingModal(async () => await UpdateVisita(StatusMobile.EM_ESPERA_NO_CLIENTE));
                            
                            return Unit.Default;
                    }

                    // Reached after the A_CAMINHO estimate path, or for a target the switch does
                    // not handle.
                    return Unit.Default;
                }
            }
        }
    }
