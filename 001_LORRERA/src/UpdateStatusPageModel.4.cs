/*
 * Builds the commands that move a visit through its mobile statuses. Some commands post the new
 * status straight away inside a loading modal and then cache the visit. Others cache the visit
 * first and push a checklist, putting the status post into the checklist's CompletionHandler so it
 * runs only when that handler is invoked. Every command works on the shared Visita, Service and
 * CacheManager, and in each path the status update is awaited before the visit is cached again.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Plugin.DeviceInfo;
using LORRERA.API;
using LORRERA.Modals;
using LORRERA.Services;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
   public partial class UpdateStatusPageModel : LORRERAPageModel
   {
      public override Task Init(object initData)
      {
         // Looked up once per Init call; the three direct-update commands below send this entry's
         // Date, not a Date from the entry of the status they post.
         var anexoNextStatus = Visita.Anexos[StatusMobile.EM_ESPERA_NO_CLIENTE];
         #region Buttons

         EstaNoLocal = new Command(async () =>
         {
            await ShowLoadingModal(async () =>
            {
               // This is the only command that passes RequestConfig.CacheIfOffline; every other
               // status update here goes through RequestConfig.ThruSyncManager.
               await Service.UpdateStatusMobile(Visita, 
                  StatusMobile.EM_ESPERA_NO_CLIENTE, 
                  anexoNextStatus.Date, 
                  RequestConfig.CacheIfOffline);

               await CacheManager.CacheChamado(Visita);
            });

         });

         JaExecutoServico = new Command(async () =>
         {
            // The visit is cached before navigation, so the cached copy exists even if the
            // checklist is never completed.
            await CacheManager.CacheChamado(Visita);
            await Push<ChecklistViewModel>(vm =>
            {
               var anexo = Visita.Anexos[StatusMobile.SERVICO_FINALIZADO];
               vm.Status = StatusMobile.SERVICO_FINALIZADO;
               vm.Fotos = anexo.Fotos;
               vm.Visita = Visita;
               vm.Questionario = anexo.Perguntas;
               vm.NeedsClientReview = true;

               Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_VELRETRA}] " +
                                           $"CLICK SERVICO FINALIZADO -> ACEITOU -> ENVIADO PRO CHECKLIST");
               // No status is sent when the button is pressed. SERVICO_FINALIZADO is posted, with
               // this anexo's Date, only when the checklist view model calls this handler.
               vm.CompletionHandler = async () =>
               {
                  await ShowLoadingModal(async () =>
                  {
                     await Service.UpdateStatusMobile(Visita, 
                        StatusMobile.SERVICO_FINALIZADO, 
                        anexo.Date, 
                        RequestConfig.ThruSyncManager);

                     await CacheManager.CacheChamado(Visita);
                  });
               };
            });
         });

         VisitaPerdidaClienteAusente = new Command(async () =>
         {
            await ShowLoadingModal(async () =>
            {
               await Service.UpdateStatusMobile(Visita, 
                  StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE,
                  anexoNextStatus.Date, 
                  RequestConfig.ThruSyncManager);

               // Logged after the awaited update, so the entry is not written if
               // UpdateStatusMobile throws.
               Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_VELRETRA}] " +
                                           $"CLICK VISITA PERDIDA CLIENTE AUSENTE -> ACEITOU");
               await CacheManager.CacheChamado(Visita);
            });
         });

         InicioDeslocamento = new Command(async () =>
         {
            await ShowLoadingModal(async () =>
            {
               await Service.UpdateStatusMobile(Visita,
                  StatusMobile.A_CAMINHO,
                  anexoNextStatus.Date,
                  RequestConfig.ThruSyncManager);

               Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_VELRETRA}] " +
                                           $"CLICK JÁ INICIEI O DESLOCAMENTO -> ACEITOU");
               await CacheManager.CacheChamado(Visita);
            });
         });

         VisitaPerdidaDefeitoProduto = new Command(async () =>
         {
            await CacheManager.CacheChamado(Visita);
            await Push<ChecklistViewModel>(vm =>
            {
               // Same flow as JaExecutoServico, but keyed on VISITA_PERDIDA_DEFEITO_PRODUTO for
               // the photos, questions, Date and posted status.
               var anexo = Visita.Anexos[StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO];
               vm.Status = StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO;
               vm.Fotos = anexo.Fotos;
               vm.Visita = Visita;
               vm.Questionario = anexo.Perguntas;
               vm.NeedsClientReview = true;

               Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_VELRETRA}] " +
                                           $"CLICK PRODUTO DEFEITO -> ACEITOU -> ENVIADO PRO CHECKLIST");
               vm.CompletionHandler = async () =>
               {
                  await ShowLoadingModal(async () =>
                  {
                     await Service.UpdateStatusMobile(Visita, 
                        StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO, 
                        anexo.Date, 
                        RequestConfig.ThruSyncManager);

                     await CacheManager.CacheChamado(Visita);
                  });
               };
            });
         });

         #endregion
         // Init itself does no asynchronous work; it only assigns the commands and returns a
         // completed task.
         return Task.FromResult(true);
      }

      /// <summary>
      /// These command properties are assigned only inside Init, so bindings should read them after
      /// Init has run.
      /// </summary>
      public Command EstaNoLocal { get; private set; }
      public Command JaExecutoServico { get; private set; }
      public Command VisitaPerdidaClienteAusente { get; private set; }
      public Command InicioDeslocamento { get; private set; }
      public Command VisitaPerdidaDefeitoProduto { get; private set; }

      public async Task<object> CommitStatusTime()
      {
         // Waits for the manual-entry time estimate interaction to finish, then returns
         // Unit.Default as a plain object.
         await TimeEstimateInteraction.Handle(EstimateInteractionStep.ManualEntry);

         return Unit.Default;
      }
   }
}
