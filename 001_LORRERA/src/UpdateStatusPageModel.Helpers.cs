/*
 * Drives the visit status screen: it moves the visit to "on the way" or "client absent", decides
 * whether the visit may be finished based on its mandatory orientation photos, and adds or removes
 * tasks and materials through popups. Most flows follow the same path: open a popup or modal, wait
 * for its command, call Service, change Visita's lists in memory, then write the whole visit with
 * CacheManager.CacheChamado. The methods share the Visita object, AppData
 * (CurrentStats.ChamadoEmAndamento, VisitaEmEdicao) and bound flags such as IsBusy, EditableTask,
 * IsStatusEditable, CurrentStatus and ClientArrived. The React_ methods take changed values and
 * pass them into those flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using FFImageLoading.Forms;
using ReactiveUI;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using LORRERA.API;
using LORRERA.CustomElements;
using static LORRERA.CustomElements.UpdateStatusComponent;
using LORRERA.Models;
using LORRERA.PageModels;
using LORRERA.Services;
using LORRERA.Services.Responses;
using LORRERA.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;

namespace LORRERA
{
    public partial class UpdateStatusPageModel : LORRERAPageModel
    {       
       /// <summary>
       /// Builds the pick list for the add-material popup. When FL_TAREFAS is false it returns an
       /// empty sequence. Otherwise it takes the cached material catalogue and drops each material
       /// whose id is already in LISTA_MATERIAIS; a null list counts as empty. For example,
       /// catalogue ids 1, 2 and 3 with material 2 already on the visit gives items 1 and 3.
       /// ToArray fixes the result so the query does not run again.
       /// </summary>
       private async ValueTask<IEnumerable<SelectableItemWithQuantity>> GetSelectableMaterials() {
                   if (Visita.FL_TAREFAS) {
                       var mat = await Service.GetMaterialsCached();
                       return mat.Where(x => Visita.LISTA_MATERIAIS is null || !Visita.LISTA_MATERIAIS.Any(y => y.ID_MATERIAL == x.id)).Select(x => new SelectableItemWithQuantity {
                           Id = x.id,
                           Name = x.description
                       }).ToArray();
                   }

                   return Enumerable.Empty<SelectableItemWithQuantity>();
               }

        /// <summary>
        /// Returns true or false depending on how the user answers a popup. It returns false at
        /// once if any task is still at status 1. If all mandatory orientation images have an
        /// upload, it shows the finish popup. Otherwise it shows a popup listing the tasks that
        /// still lack photos. Both popups get the same TaskCompletionSource, and the method resumes
        /// only when the popup sets its result.
        /// </summary>
        private async Task<bool> QuestionPhotosOk() {
            if (!IsValidateTask()) {
                return false;
            }

            var promise = new TaskCompletionSource<bool>();
            // types is not materialised, so it is enumerated again for each orientation image that
            // is checked.
            var types = Visita.LISTA_TAREFAS.Select(x => x.ID_TIPO_TAREFA);
            var hasPhotosToPost = Visita.LISTA_TAREFAS_IMAGENS_ORIENTACAO.Where(x => types.Contains(x.ID_TIPO_TAREFA) && x.FL_OBRIGATORIO == true);
            // An upload counts only if both the orientation id and the task type match. With no
            // mandatory images, All returns true, so a visit that needs no photos goes straight to
            // the finish popup.
            if (hasPhotosToPost.All(tarefaImagemorientacao => Visita.LISTA_VISITA_TAKI_TAREFA_ARQUIVOS.Any(arquivo => arquivo.ID_TAREFA_IMAGENS_ORIENTACAO == tarefaImagemorientacao.ID_TAREFA_IMAGENS_ORIENTACAO &&
                                                                                            arquivo.ID_TIPO_TAREFA == tarefaImagemorientacao.ID_TIPO_TAREFA))) {
                await PopupNavigation.Instance.PushAsync(new FinishTaskPopup { Promise = promise });
            }
            else {
                // For each task, counts the mandatory images of its type that have no matching
                // upload, and keeps only tasks with a count above zero. For example, a task whose
                // type has 3 mandatory images, 1 of them uploaded, is listed with Quantidade 2.
                // The query is lazy and is evaluated only when the popup enumerates it.
                var listTarefaImageValidacao = Visita.LISTA_TAREFAS
                    .Select(task => {
                        var tarefaImagensPendentes = Visita.LISTA_TAREFAS_IMAGENS_ORIENTACAO
                            .Where(imagemOrientacao => imagemOrientacao.ID_TIPO_TAREFA == task.ID_TIPO_TAREFA && imagemOrientacao.FL_OBRIGATORIO == true )
                            .Where(imagemOrientacao => !Visita.LISTA_VISITA_TAKI_TAREFA_ARQUIVOS
                                .Any(arquivo => arquivo.ID_TAREFA_IMAGENS_ORIENTACAO == imagemOrientacao.ID_TAREFA_IMAGENS_ORIENTACAO && arquivo.ID_TIPO_TAREFA == imagemOrientacao.ID_TIPO_TAREFA));
                        return new VisitaPrestador.TarefaValidacao {
                            NomeTarefa = task.TIPO_TAREFA.DESCRICAO,
                            Quantidade = tarefaImagensPendentes.Count()
                        };
                    })
                    .Where(valicacao => valicacao.Quantidade > 0);
                
                await PopupNavigation.Instance.PushAsync(new PhotoValidationPopup { ListaTarefaValidacoes = listTarefaImageValidacao ,Promise = promise });
            }

            // WhenAny over a single task completes when the promise does; the outer await yields
            // that task and the inner await yields its bool.
            return await await Task.WhenAny(promise.Task);
        }
        
        /// <summary>
        /// A visit passes only when no task has ID_TAREFA_STATUS 1; an empty task list passes.
        /// </summary>
        private bool IsValidateTask() {
            if (Visita.LISTA_TAREFAS.Any(x => x.ID_TAREFA_STATUS == 1)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Marks the visit as on its way and makes it the call in progress. The same eventDate is
        /// stamped on the A_CAMINHO attachment and sent to the server. The status update is always
        /// sent at once. When not offline, it is sent a second time after the estimate reply
        /// arrives. estimatedTime is read as minutes: 135 gives 135/60 = 2 and 135%60 = 15,
        /// formatted as "02h15min".
        /// </summary>
        private async Task ChangeStatusToACaminho(int estimatedTime) {
            var eventDate = DateTime.Now;

            this.AppData.CurrentStats.ChamadoEmAndamento = Visita;
            Visita.ID_STATUS_MOBILE = StatusMobile.A_CAMINHO;

            // Expects Anexos to already hold an entry for A_CAMINHO.
            Visita.Anexos[StatusMobile.A_CAMINHO].Date = eventDate;

            if (Service.CurrentConnectionState != ConnectionState.Offline) {
                JSONServices.Current.EnviarEstimativaTempo(
                    Visita, $"Tempo estimado: {estimatedTime / 60:D2}h{estimatedTime % 60:D2}min"
                ).Subscribe(async (response) => {
                    await Service.UpdateStatusMobile(Visita, StatusMobile.A_CAMINHO, eventDate, RequestConfig.ThruSyncManager);
                });
            }

            await Service.UpdateStatusMobile(Visita, StatusMobile.A_CAMINHO, eventDate, RequestConfig.ThruSyncManager);

            AppData.DateEventHappened(Visita.Date);

            await CacheManager.CacheChamado(Visita);
        }

        /// <summary>
        /// Maps a status slug to StatusMobile; any other string, including null, falls to
        /// INTERNO_ERRO. It is the inverse of StatusMobileToString for these six statuses.
        /// </summary>
        private static StatusMobile StatusMobileFromString(string newStatus) {
            switch (newStatus) {
                case "a-caminho":
                    return StatusMobile.A_CAMINHO;
                case "visita-perdida":
                    return StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE;
                case "servico-iniciado":
                    return StatusMobile.SERVICO_INICIADO;
                case "servico-finalizado":
                    return StatusMobile.SERVICO_FINALIZADO;
                case "visita-perdida-produto":
                    return StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO;
                case "em-espera-no-cliente":
                    return StatusMobile.EM_ESPERA_NO_CLIENTE;
                default:
                    return StatusMobile.INTERNO_ERRO;
            }
        }

        /// <summary>
        /// Statuses outside these six return null, and SetChecklistVisita then stores that null.
        /// </summary>
        public string StatusMobileToString(StatusMobile status) {
            switch (status) {
                case StatusMobile.A_CAMINHO:
                    return "a-caminho";
                case StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE:
                    return "visita-perdida";
                case StatusMobile.SERVICO_INICIADO:
                    return "servico-iniciado";
                case StatusMobile.SERVICO_FINALIZADO:
                    return "servico-finalizado";
                case StatusMobile.VISITA_PERDIDA_DEFEITO_PRODUTO:
                    return "visita-perdida-produto";
                case StatusMobile.EM_ESPERA_NO_CLIENTE:
                    return "em-espera-no-cliente";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Opens the photo schedule modal for this visit behind the loading modal, passing the
        /// visit and call ids.
        /// </summary>
        private async Task PushToPhotos() {
            await ShowLoadingModal(
                async () => {
                    await this.PushModal<PhotosSchedulePageModel>(x => {
                        x.ID_VISITA_TAKI = Visita.ID_VISITA_TAKI;
                        x.ID_CHAMADO = Visita.ID_CHAMADO;
                    });
                });
        }

        /// <summary>
        /// When AppData reports a grouped task as done and the given visit is a grouped task, the
        /// page's Visita is forced to SERVICO_INICIADO. A null visit leaves the status as it is.
        /// </summary>
        private void UpdateHasTaskDone(VisitaPrestador visita) {
            if (visita != null && AppData.HasGroupedTaskDone && visita.IsGroupedTask) {
                Visita.ID_STATUS_MOBILE = StatusMobile.SERVICO_INICIADO;
            }
        }

        /// <summary>
        /// Only visits dated today are editable. The comparison is exact, so a date with a time
        /// part other than midnight counts as not today. While waiting at the client, the status is
        /// editable unless the state is still WAITING. Otherwise, another call in progress blocks
        /// edits, except through the client button.
        /// </summary>
        private void SetIsStatusEditable(Tuple<UpdateStatusWaitingStateEnum, DateTime, StatusMobile, bool> x) {
            var (waitingState, date, mobile, isClientButton) = x;
            if (date == DateTime.Today) {
                if (mobile == StatusMobile.EM_ESPERA_NO_CLIENTE) {
                    IsStatusEditable = waitingState != UpdateStatusWaitingStateEnum.WAITING;
                }
                else if (AppData.CurrentStats.ChamadoEmAndamento != null && !isClientButton) {
                    IsStatusEditable = false;
                }
                else
                    IsStatusEditable = true;
            }
            else
                IsStatusEditable = false;
        }

        /// <summary>
        /// Runs when the visit changes, so the grouped-task rule is applied to each newly set
        /// visit.
        /// </summary>
        private void React_WhenVisitaChanged(VisitaPrestador visita) {
            UpdateHasTaskDone(visita);
        }

        /// <summary>
        /// Mirrors the in-progress call's status into CurrentStatus, then checks whether that
        /// status still needs its questionnaire.
        /// </summary>
        private void React_WhenChamadoEmAndamentoStatusMobileChanged(StatusMobile status) {
            SetCurrentStatus(status);
            SetChecklistVisita(status);
        }

        /// <summary>
        /// Keeps task editing tied to the current status.
        /// </summary>
        private void React_WhenStatusStatusChanged(StatusMobile status) {
            SetEditableTasks(status);
        }

        private void SetCurrentStatus(StatusMobile x) {
            CurrentStatus = x;
        }

        private void SetEditableTasks(StatusMobile x) {
            // Tasks can be edited only while the service has started; AddTaskCommandExecute and
            // RemoveMaterialCommandExecute branch on this flag.
            EditableTask = x == StatusMobile.SERVICO_INICIADO;
        }

        private void SetVisita(VisitaPrestador v) {
            this.Visita = v;
        }

        /// <summary>
        /// Assigns the checklist on a pool thread; the caller is not made to wait.
        /// </summary>
        private async void SetChecklist(ChecklistAgendamentoResponse result) {
            await Task.Run(() => {
                Checklist = result;
            });
        }

        /// <summary>
        /// Loads the visit being edited. It restores that visit's attachments into Visita and
        /// fetches its scheduling checklist. The awaited Task.Run covers only the subscriptions.
        /// When this returns, Visita and Checklist are not yet set; each is assigned when its
        /// source emits.
        /// </summary>
        private async Task GetData() {
            await Task.Run(() => {
                JSONServices.Current.RestaurarAnexosVisita(AppData.VisitaEmEdicao).Subscribe(v => {
                    Visita = v;
                });

                Service.ChecklistAgendamento(AppData.VisitaEmEdicao).ToObservable().Subscribe(async result => {
                    await Task.Run(() => { Checklist = result; });
                });
            });
        }

        /// <summary>
        /// Hides the stopwatch on the main thread, because it touches the page, then marks the
        /// client as arrived. The outer task completes once the work is queued, not when it has
        /// run.
        /// </summary>
        private async Task AddStopwatch() {
            await Task.Run(() => {
                Device.BeginInvokeOnMainThread(async () => {
                    await ((UpdateStatusPage) this.GetCurrentPage()).SetVisibilityStopWatch(false);
                    ClientArrived = UpdateStatusWaitingStateEnum.ARRIVED;
                });
            });
        }

        /// <summary>
        /// Same as AddStopwatch, but records that the client did not appear.
        /// </summary>
        private async Task RemoveStopwatch() {
            await Task.Run(() => {
                Device.BeginInvokeOnMainThread(async () => {
                    await ((UpdateStatusPage) this.GetCurrentPage()).SetVisibilityStopWatch(false);
                    ClientArrived = UpdateStatusWaitingStateEnum.NOT_APPEARED;
                });
            });
        }

        /// <summary>
        /// Records the slug of a status whose questionnaire is still unanswered. When the
        /// questionnaire is answered, any earlier value is left in place.
        /// </summary>
        private void SetChecklistVisita(StatusMobile status) {
            if (!Visita.QuestionarioRespondido(status)) {
                CurrentNotFoundChecklist = StatusMobileToString(status);
            }
        }

        /// <summary>
        /// Removes the task on the server behind the loading modal. Only on success is it removed
        /// from the local list and the visit cached; on failure the list stays as it is and an
        /// alert is shown.
        /// </summary>
        private async Task<Unit> RemoveTaskCommandExecute(VisitaPrestador.Tarefa task) {
            return await this.ShowLoadingModal(async () => {
                var response = await Service.RemoverTarefa(Visita, task);
                if (response) {
                    Visita.LISTA_TAREFAS.Remove(task);
                    await CacheManager.CacheChamado(Visita);
                }
                else {
                    RemoveTaskError();
                }
            });
        }

        /// <summary>
        /// Being async void, callers do not wait for the alert to be dismissed.
        /// </summary>
        private async void RemoveTaskError() {
            await (this.GetCurrentPage() as ContentPage).DisplayAlert(
                "Error ao remover tarefa",
                $"Não foi possível remover a tarefa",
                "Ok");
        }

        /// <summary>
        /// Shows the selection page as a popup, paired with its page model by Xamvvm.
        /// </summary>
        private async Task<Unit> PushPageModel(SelectItemsPageModel pageModel) {
            await PopupNavigation.Instance.PushAsync((PopupPage) this.GetPageAsNewInstance(pageModel));
            return Unit.Default;
        }

        /// <summary>
        /// Runs the save handler for kind. The selection page hands over its {id: quantity} choice:
        /// for a removal it is closed here, as the add handlers close it, and the choice is read as
        /// the visit's task type or material of that id.
        /// </summary>
        private async Task<Unit> TrySave(object item, string kind) {
            // A non-dictionary item leaves selected null, so nothing is popped here; a removal
            // that passes a Tarefa or Material directly skips the pop.
            var selected = item as Dictionary<int, int>;
            if (selected != null && kind.StartsWith("remove"))
                await PopupNavigation.Instance.PopAsync();

            switch (kind) {
                case "addtask":
                    return await SaveAddTaskCommandExecute(selected);
                case "addmaterial":
                    return await SaveAddMaterialCommandExecute(selected);
                case "removetask":
                    // When item is not a Tarefa, the first task whose type id is a key of the
                    // selection is removed, so one task is removed even if several keys were
                    // chosen. First throws when no task matches.
                    return await RemoveTaskCommandExecute(item as VisitaPrestador.Tarefa ?? Visita.LISTA_TAREFAS.First(x => selected.ContainsKey(x.ID_TIPO_TAREFA)));
                case "removematerial":
                    return await SaveRemoveMaterialCommandExecute(item as VisitaPrestador.Material ?? Visita.LISTA_MATERIAIS.First(x => selected.ContainsKey(x.ID_MATERIAL)));
                default:
                    // Unknown kinds throw, so a command wired with a wrong kind fails loudly.
                    throw new ArgumentException(kind, nameof(kind));
            }
        }

        /// <summary>
        /// While the service has started, opens the task editor with the remove command and delete
        /// confirmation. Otherwise it opens the photo schedule for the task's type and reason,
        /// using the visit's id.
        /// </summary>
        private async Task<Unit> AddTaskCommandExecute(VisitaPrestador.Tarefa task) {
            if (EditableTask) {
                await this.ShowLoadingModal(async () => await PushModal<EditTaskPageModel>(x => {
                    x.Task = task;
                    x.Visita = Visita;
                    x.SaveRemoveTaskCommand = SaveRemoveTaskCommand;
                    x.ConfirmDeleteInteraction = ConfirmDeleteInteraction;
                }));
            }
            else {
                await this.ShowLoadingModal(async () => await PushModal<PhotosSchedulePageModel>(x => {
                    x.TaskType = task.ID_TIPO_TAREFA;
                    x.Description = task.MOTIVO;
                    x.ID_VISITA_TAKI = Visita.ID_VISITA_TAKI;
                }));
            }

            return Unit.Default;
        }

        /// <summary>
        /// Each selected entry is a task-type id and a quantity; First throws if the type is not in
        /// LISTA_TIPO_TAREFAS. The server's returned task is preferred over the local one. If a
        /// send fails, an alert is shown and the loop moves on to the next entry, but the
        /// orientation images for that type are still refreshed. The visit is cached once, after
        /// the loop.
        /// </summary>
        private async Task<Unit> SaveAddTaskCommandExecute(Dictionary<int, int> selected) {
            IsBusy = true;

            // Closes the quantity popup here; TrySave pops only for removals.
            await PopupNavigation.Instance.PopAsync();

            foreach (var task in selected) {
                var found = Visita.LISTA_TIPO_TAREFAS.First(x => x.ID_TIPO_TAREFA == task.Key);
                var created = VisitaPrestador.Tarefa.Create(found, task.Value);

                try {
                    var response = await Service.AddTarefa(Visita, created);
                    Visita.LISTA_TAREFAS.Add(response ?? created);
                }
                catch (Exception ex) {
                    await(this.GetCurrentPage() as ContentPage)
                    .DisplayAlert("Error ao salvar tarefa", ex.Message, "Ok");
                }
                
                if (found.LST_TIPO_TAREFA_ORIENTACAO != null) {
                    // ToList takes a copy, so the old entries of this type can be removed without
                    // changing the collection being enumerated. They are then replaced by the
                    // type's current orientation list, each stamped with the type id so
                    // QuestionPhotosOk can match them.
                    var oldVideos = (Visita.LISTA_TAREFAS_IMAGENS_ORIENTACAO ??= new List<VisitaPrestador.TarefaImagemOrientacao>())
                        .Where(x => x.ID_TIPO_TAREFA == found.ID_TIPO_TAREFA)
                        .ToList();
                    foreach(var video in oldVideos) {
                        Visita.LISTA_TAREFAS_IMAGENS_ORIENTACAO.Remove(video);
                    }
                    foreach(var video in found.LST_TIPO_TAREFA_ORIENTACAO) {
                        video.ID_TIPO_TAREFA = found.ID_TIPO_TAREFA;
                        Visita.LISTA_TAREFAS_IMAGENS_ORIENTACAO ??= new List<VisitaPrestador.TarefaImagemOrientacao>();
                        Visita.LISTA_TAREFAS_IMAGENS_ORIENTACAO.Add(video);
                    }
                }
            }

            await CacheManager.CacheChamado(Visita);

            IsBusy = false;

            return Unit.Default;
        }

        /// <summary>
        /// IsBusy covers only loading the selectable tasks and pushing the popup, not the time the
        /// user spends choosing. The popup's done button triggers SaveAddTaskCommand.
        /// </summary>
        private async Task<Unit> AddTaskCommandExecute(Unit unit) {
            IsBusy = true;

            await PopupNavigation.Instance.PushAsync(new ItemsListQuantityPopup {
                BindingContext = new ItemsListQuantityPopupModel(await this.GetSelectableTasks()) {
                    PopupTitle = "ADICIONAR TAREFA",
                    DoneButtonText = "ADICIONAR",
                    SuccessCommand = SaveAddTaskCommand
                }
            });

            IsBusy = false;

            return Unit.Default;
        }

        /// <summary>
        /// The catalogue is read once before the loop, and each selected key must be a catalogue
        /// id, since First throws otherwise. A failed send shows an alert and continues with the
        /// next material.
        /// </summary>
        private async Task<Unit> SaveAddMaterialCommandExecute(Dictionary<int, int> selected) {
            IsBusy = true;

            await PopupNavigation.Instance.PopAsync();
            var materials = await Service.GetMaterialsCached();

            foreach (var material in selected) {
                var created = VisitaPrestador.Material.Create(
                    materials.First(x => x.id == material.Key),
                    material.Value
                );

                try {
                    var response = await Service.AddMaterial(Visita, created);
                    // LISTA_MATERIAIS is created here when null, like the orientation list
                    // above.
                    Visita.LISTA_MATERIAIS ??= new System.Collections.ObjectModel.ObservableCollection<VisitaPrestador.Material>();
                    Visita.LISTA_MATERIAIS.Add(response ?? created);
                }
                catch (Exception ex) {
                    await(this.GetCurrentPage() as ContentPage)
                    .DisplayAlert("Error ao salvar material", ex.Message, "Ok");
                }
            }

            await CacheManager.CacheChamado(Visita);

            IsBusy = false;

            return Unit.Default;
        }

        /// <summary>
        /// Same flow as adding tasks, with the material list and a "Material" label; the done
        /// button triggers SaveAddMaterialCommand.
        /// </summary>
        private async Task<Unit> AddMaterialCommandExecute(Unit unit) {
            IsBusy = true;

            await PopupNavigation.Instance.PushAsync(new ItemsListQuantityPopup {
                BindingContext = new ItemsListQuantityPopupModel(await this.GetSelectableMaterials()) {
                    PopupTitle = "ADICIONAR MATERIAL",
                    DoneButtonText = "ADICIONAR",
                    LabelType = "Material",
                    SuccessCommand = SaveAddMaterialCommand
                }
            });

            IsBusy = false;

            return Unit.Default;
        }

        /// <summary>
        /// Opens the material editor only while the service has started; otherwise it does nothing
        /// and returns.
        /// </summary>
        private async Task<Unit> RemoveMaterialCommandExecute(VisitaPrestador.Material material) {
            if (EditableTask) {
                await PopupNavigation.Instance.PushAsync(new Materials.EditMaterialPopup() {
                    BindingContext = new EditMaterialPageModel {
                        Material = material,
                        Visita = Visita,
                        SaveRemoveMaterialCommand = SaveRemoveMaterialCommand,
                        ConfirmDeleteInteraction = ConfirmDeleteInteraction
                    }
                });
            }

            return Unit.Default;
        }

        /// <summary>
        /// The removal result is boxed to object inside the loading modal and read back as bool. A
        /// false result is raised as an exception, so both a refusal and an error reach the same
        /// alert. The material is removed and the visit cached only on success. IsBusy is reset on
        /// both paths.
        /// </summary>
        private async Task<Unit> SaveRemoveMaterialCommandExecute(VisitaPrestador.Material material) {
            IsBusy = true;

            try {
                var response = await this.ShowLoadingModal<bool>(async () => {
                    return (object) await Service.RemoverMaterial(Visita, material);
                });

                if (response) {
                    Visita.LISTA_MATERIAIS.Remove(material);
                    await CacheManager.CacheChamado(Visita);
                }
                else {
                    throw new Exception();
                }
            }
            catch {
                await(this.GetCurrentPage() as ContentPage)
                .DisplayAlert("Error ao remover material",
                    $"Não foi possível remover o material",
                    "Ok");
            }

            IsBusy = false;

            return Unit.Default;
        }

        /// <summary>
        /// Sends the client-absent status with the current time, then clears the call in progress,
        /// which lifts the lock that SetIsStatusEditable applies while a call is in progress.
        /// </summary>
        private async Task ClientNotAttended() {
            await ShowLoadingModal(async () => {
                await Service
                    .UpdateStatusMobile(Visita, StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE, DateTime.Now, RequestConfig.ThruSyncManager);
            });

            AppData.CurrentStats.ChamadoEmAndamento = null;
        }
    }
}
