/*
 * Runs the screen for one visit (Visita). It keeps that visit in step with the shared AppData
 * visit list and edit slot, and turns user actions into modal checklist, task and status-change
 * screens. Appearing subscribes to the UPDATE_CURRENT_VISITA message and the VisitaListChanged
 * event, and Disappearing may detach them before caching the visit. The task commands open
 * AddTask, EditTask and ViewTask modals that share this Visita instance. UpdateStatusCommand reads
 * the visit's current status and then accepts the visit, opens a checklist, leaves for a web page,
 * or opens the status-change modal, whose CSV data comes from ConcatenatedData. Two interlocked
 * flags turn away a second checklist or status run while the first flag is still set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ReactiveUI;
using Rg.Plugins.Popup.Services;
using LORRERA.API;
using LORRERA.API.Models;
using LORRERA.Days;
using LORRERA.Languages;
using LORRERA.Models;
using LORRERA.Services;
using LORRERA.Services.Responses;
using LORRERA.Views;
using Xamarin.Essentials;
using Xamvvm;
using static LORRERA.Models.SelectableItemWithQuantity;

namespace LORRERA
{
    [DisableCache]
    public partial class UpdateStatusPageModel : LORRERAPageModel
    {
        /// <summary>
        /// Marked JsonIgnore, like the other ignored members here, so Newtonsoft serialization
        /// leaves it out of any JSON made from this page model.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool ElementsAreNoLongerAvailable { get; set; }


        /// <summary>
        /// Holds the attachment for the lost, recipient-absent status. The matching switch case in
        /// UpdateStatusCommand sets it and then reads its photos and questions.
        /// </summary>
        private AnexoVisita _visitaLostNotAtHome;

        /// <summary>
        /// Set to true in Appearing and to false in Disappearing.
        /// </summary>
        private bool _pageRecentlyAppearing;

        /// <summary>
        /// Optional callback. UpdateStatusCommand invokes it only in the lost, recipient-absent
        /// case, and only when a handler has been set.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Action OnVerifyDataAppleBug;

        /// <summary>
        /// Runs the base initialisation first, then loads the Gp list for the cached material's
        /// client hash and user. AddTaskCommand and UpdateStatusCommand read that list later.
        /// </summary>
        public async new Task Init(object initData)
        {
            await base.Init(initData);
            // The second argument is passed as an empty string, so no value is sent in that
            // position.
            Gp = await Service.GetGpsList(MaterialCached.ClientHash, string.Empty, MaterialCached.Usuario);
        }

        /// <summary>
        /// Handler for the UPDATE_CURRENT_VISITA message. The payload is used only to check
        /// identity. The visit that gets shown is AppData.VisitaEmEdicao, not the message object.
        /// </summary>
        private void UpdateCurrentVisita(VisitaPrestador visita)
        {
            var emAndamento = visita;
            var visualizando = Visita;

            // Acts only when both visits exist and are equal. A message about another visit, or a
            // null on either side, changes nothing.
            if (emAndamento != null && visualizando != null && emAndamento.Equals(visualizando))
            {
                Visita = AppData.VisitaEmEdicao;
            }
        }

        /// <summary>
        /// Called each time the page shows. It re-arms the listeners and syncs with the shared list
        /// when no visit is being edited.
        /// </summary>
        public override void Appearing()
        {
            _pageRecentlyAppearing = true;
            // Unsubscribing before subscribing means repeated Appearing calls leave a single
            // message handler for this key.
            MessagingService.Current.Unsubscribe<VisitaPrestador>("UPDATE_CURRENT_VISITA");
            MessagingService.Current.Subscribe<VisitaPrestador>("UPDATE_CURRENT_VISITA", (service, visita) => UpdateCurrentVisita(visita));
            AppData.VisitaListChanged += AppData_VisitaListChanged;

            // With no visit in edit, the list-changed handler runs at once so Visita is
            // re-resolved from AppData.VisitaList and refreshed.
            if (AppData.VisitaEmEdicao == null)
            {
                AppData_VisitaListChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Listeners are removed only when the edited visit is this page's visit or there is none.
        /// In any other case they stay attached. The visit is cached on every disappearance either
        /// way.
        /// </summary>
        public async override void Disappearing()
        {
            _pageRecentlyAppearing = false;
            if (AppData.VisitaEmEdicao == Visita || AppData.VisitaEmEdicao == null)
            {
                AppData.VisitaListChanged -= AppData_VisitaListChanged;
                MessagingService.Current.Unsubscribe<VisitaPrestador>("UPDATE_CURRENT_VISITA");
            }

            // The cache write happens after the detach decision, and it is awaited inside an async
            // void override.
            await CacheManager.CacheChamado(Visita);
        }
        /// <summary>
        /// The visit the page shows and edits. The commands and the AppData sync handlers all
        /// replace or mutate this one reference.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public VisitaPrestador Visita
        {
            get;
            set;
        }


        /// <summary>
        /// Marked JsonIgnore. It is not read or written in this file.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public VisitaPrestador Original
        {
            get;
            set;
        }

        /// <summary>
        /// Backing field for Gp. RaiseAndSetIfChanged stores a new list and raises a
        /// property-change notification only when the reference differs.
        /// </summary>
        private IList<Gp> _gps;
        [Newtonsoft.Json.JsonIgnore]
        public IList<Gp> Gp
        {
            get => _gps;
            set => this.RaiseAndSetIfChanged(ref _gps, value);
        }

        /// <summary>
        /// Not marked JsonIgnore, so unlike its neighbours it takes part in JSON serialization.
        /// AddTaskCommand passes it to the add-task modal for task type 6.
        /// </summary>
        private IList<ModelosHL> _modelosHL;
        public IList<ModelosHL> ModelosHL
        {
            get => _modelosHL;
            set => this.RaiseAndSetIfChanged(ref this._modelosHL, value);
        }

        /// <summary>
        /// Refreshes Visita when the given visit equals it. The edited instance in AppData wins if
        /// it is the same visit. Otherwise the instance is taken from AppData.VisitaList.
        /// </summary>
        public void AtualizaChild(VisitaPrestador visita)
        {
            if (visita.Equals(Visita))
            {
                if (AppData.VisitaEmEdicao != null && AppData.VisitaEmEdicao.Equals(Visita))
                {
                    Visita = AppData.VisitaEmEdicao;
                }
                else
                {
                    // First throws InvalidOperationException when no list entry equals Visita, so
                    // this branch needs the visit to be present in AppData.VisitaList.
                    Visita = AppData.VisitaList.First(x => x.Equals(Visita));
                }
            }

            // Forwarded on every call, whether or not Visita matched.
            VisitaSearchNotFound.AtualizaChild(visita);
        }
        /// <summary>
        /// Marked JsonIgnore. It is a list of photo groups, and nothing in this file sets it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]

        public IList<IList<Arquivo>> Fotos
        {
            get;
            set;
        }

        /// <summary>
        /// Expression-bodied command properties build a new Command on every read. State kept
        /// between runs therefore lives in fields, not in the command objects. This one reloads the
        /// visit by visit and call IDs through the cache check.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Command RefreshCurrentVisitaCommand => new Command(async () => await ExecuteSafeAsync(async () =>
        {
            Visita = await CacheManager.GetVisitaWithCacheCheck(Visita.ID_VISITA, Visita.ID_CHAMADO);
        }));

        /// <summary>
        /// Ensures the photo list exists, then applies the chosen status. When the visit reports
        /// that the task carries a rejection, it shows the blocked-visit message.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Command<StatusMobile?> SetTaskCommand => new Command<StatusMobile?>(async (val) =>
        {
            await ExecuteSafeAsync(async () =>
            {
                if (Visita.Fotos == null)
                    Visita.Fotos = new List<AnexoFoto>();

                // A null parameter leaves the stored status unchanged.
                if (val.HasValue)
                    Visita.ID_STATUS_MOBILE = val.Value;

                // Returns early when IsTarefaContemReprovacao is false. Only a true result reaches
                // the blocked-visit message.
                if (!Visita.IsTarefaContemReprovacao(val.Value))
                {
                    return;
                }

                // The discard starts the message task without awaiting it, so the command
                // completes without waiting for the message.
                _ = Visita.MostrarMensagemVisitaBloqueada();
            },
            ignoreIfBusy: false
            );
        });

        /// <summary>
        /// Opens the checklist modal for the visit, copying status, photos and questions from the
        /// passed view model. The can-execute predicate reports false while RegressiveShowChecklist
        /// is 1.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Command<ChecklistViewModel> ShowChecklistCommand => new Command<ChecklistViewModel>(async (vm) =>
        {
            await ExecuteSafeAsync(async () =>
            {
                Logger.I("ButtonCheckListAcoess", "[ID-CHAMADO: " + Visita.ID_CHAMADO + "][ID-VISITA: " + Visita.ID_VISITA + "]");

                // CompareExchange sets the flag from 0 to 1 in a single atomic step. A call that
                // finds it already at 1 returns without opening a second modal.
                if (System.Threading.Interlocked.CompareExchange(ref RegressiveShowChecklist, 1, 0) == 1)
                {
                    return;
                }
                await PushModal<ChecklistViewModel>(viewModel =>
                {
                    viewModel.Status = Visita.ID_STATUS_MOBILE;
                    viewModel.Visita = Visita;
                    viewModel.Fotos = vm.Fotos;
                    viewModel.Questionario = vm.Questionario;
                    // Counts visits with the same call ID and POSVISITA status across every group.
                    // The photo library is blocked only when the count is exactly 3. A count of 2
                    // or 4, for example, leaves the flag at its default.
                    if (
                        AppData.VisitaListWrapper
                        .SelectMany(group => group.GroupVisita)
                        .Count(x => x.ID_CHAMADO == viewModel.Visita.ID_CHAMADO
                            && x.ID_STATUS_MOBILE == StatusMobile.VISITA_POSVISITA) == 3)
                    {
                        viewModel.PreventOpenPhotoLibrary = true;
                    }
                    // When the checklist completes, the page goes back and then re-runs the status
                    // update for the current visit.
                    viewModel.CompletionHandler = async () =>
                    {
                        await BackCommand.ExecuteAsync();
                        await UpdateStatusCommand.ExecuteAsync();
                    };
                });
            });
        }, (vm) => RegressiveShowChecklist != 1);

        /// <summary>
        /// Returns the first task in the visit's list with the same type ID, or null if there is
        /// none. A null LISTA_TAREFAS makes the foreach throw.
        /// </summary>
        public Services.Responses.VisitaPrestador.Tarefa TarefaTeste(Services.Responses.VisitaPrestador.Tarefa tarefa)
        {
            foreach (var item in Visita.LISTA_TAREFAS)
            {
                if (item.ID_TIPO_TAREFA == tarefa.ID_TIPO_TAREFA)
                {
                    return item;

                }
            }
            return null;
        }

        /// <summary>
        /// Opens the add-task modal for a task type found in AppData.ListaTipoTarefa. The new
        /// Tarefa is prefilled from that type. After the modal closes the page refreshes, and in
        /// every case that reaches the try block, the finally stores Visita as the visit in edit.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Command<Services.Responses.VisitaPrestador.Tarefa> AddTaskCommand => new Command<Services.Responses.VisitaPrestador.Tarefa>(async (task) =>
        {
            Logger.I("DISARPADOR_TAREFAS", "[Disparada execução] => UpdateStatusPageModel->AddTaskCommand");

            // Type 5 tasks are filtered by AppData.ChamadosTipo5 unless it is All. Waba allows
            // only call origin 5, and SemWaba rejects origin 5. This return sits before the try,
            // so IsBusy and VisitaEmEdicao are left untouched.
            if (task.ID_TIPO_TAREFA == 5)
                if (AppData.ChamadosTipo5 != AppData.ChamadosTipo5.All)
                    if (AppData.ChamadosTipo5 == AppData.ChamadosTipo5.Waba && Visita.CHAMADO.CO_ORIGEM_CHAMADO != 5)
                        return;
                    else if (AppData.ChamadosTipo5 == AppData.ChamadosTipo5.SemWaba && Visita.CHAMADO.CO_ORIGEM_CHAMADO == 5)
                        return;

            // Returns inside this try, including the one for an unknown task type, still run the
            // finally. That finally clears IsBusy and records the visit in edit.
            try
            {
                if (AppData.ListaTipoTarefa == null)
                {
                    AppData.ListaTipoTarefa = new List<Services.Responses.VisitaPrestador.TipoTarefa>();
                }

                // The task type must exist in the shared type list. An empty or freshly created
                // list makes found null, and the command stops.
                var found = AppData.ListaTipoTarefa.FirstOrDefault(x => x.ID_TIPO_TAREFA == task.ID_TIPO_TAREFA);

                if (found == null)
                    return;

                IsBusy = true;

                try
                {
                    Logger.I("DISARPADOR_TAREFAS", "[Disparo única vez] => UpdateStatusPageModel->AddTaskCommand->PushModal<AddTaskPageModel>");
                    await PushModal<AddTaskPageModel>(vm =>
                    {
                        // The task list is created before use, because VL_TAREFA below queries it.
                        if (Visita.LISTA_TAREFAS == null)
                            Visita.LISTA_TAREFAS = new List<Services.Responses.VisitaPrestador.Tarefa>();

                        vm.Visita = Visita;

                        // VL_TAREFA depends on the existing tasks. If the visit already has a task
                        // with type ID 2, the type's additional value is used; otherwise its
                        // principal value is used. For example, with a type-2 task already on the
                        // visit, a new task gets VL_TAREFA_ADICIONAL.
                        vm.Task = new Services.Responses.VisitaPrestador.Tarefa
                        {
                            ID_TIPO_TAREFA = found.ID_TIPO_TAREFA,
                            TarefaImagensOrientacao = found.LISTA_TAREFAS_IMAGENS_ORIENTACAO,
                            DS_TIPO_TAREFA = found.DS_TIPO_TAREFA,
                            QT_TEMPO_MINUTOS = found.QT_TEMPO_MINUTOS,
                            MaterialTypes = found.MaterialTypes,
                            MaterialTypesTransaction = found.MaterialTypesTransaction,
                            VL_TAREFA = Visita.LISTA_TAREFAS.Any(x => x.ID_TIPO_TAREFA == 2) ? found.VL_TAREFA_ADICIONAL : found.VL_TAREFA_PRINCIPAL,
                            ValoresTarefa = found.ValoresTarefa
                        };

                        // When the replacement-service flag is on, the modal gets the type's
                        // material list. The same list is also written back onto the command's
                        // task parameter.
                        if (ControleServicoReposicao._ServicoActivated)
                        {
                            vm.MateriaisDisponiveis = found.MaterialTypes;
                            vm.MaterialLocal = task.MaterialTypes = found.MaterialTypes;
                            if (found.ID_TIPO_TAREFA == 6)
                            {
                                vm.ModelosHL = ModelosHL;
                            }

                            // For types 6 and 8 on a visit with Repeticao below 1, the material
                            // list may be replaced. This needs a Gp list in which at least one
                            // item has a serial string.
                            if ((found.ID_TIPO_TAREFA == 6 ||
                                found.ID_TIPO_TAREFA == 8) &&
                                Visita.Repeticao < 1 &&
                                Gp is not null &&
                                Gp.Any(a => !string.IsNullOrEmpty(a.SerialString)))
                            {
                                // Only Gp entries for this visit's call ID count. If there are
                                // none, the material list stays as the type's materials.
                                var gpsVisita = Gp.Where(g => g.ID_CHAMADO == Visita.ID_CHAMADO).ToList();

                                if (gpsVisita.Any())
                                {
                                    // Replaces the materials with one selectable item of quantity
                                    // 1, drawn from the material category table. It is assigned to
                                    // both the modal and the task parameter.
                                    vm.MaterialLocal = task.MaterialTypes = new ObservableCollection<SelectableItemWithQuantity>
                                    {
                                        new SelectableItemWithQuantity
                                        {
                                            Item = new TipoTarefaMaterial
                                            {
                                                NOME_TABELA_ORIGEM = ENomeTabelaOrigem.CategoriaMaterial,
                                                NOME_COLUNA = ENomeColuna.ID_CATEGORIA_MATERIAL,
                                                NOME_PROPRIEDADE = "GPS XX",
                                                QUANTIDADE_SELECIONAVEL = 1,
                                            },
                                            Quantity = 1,
                                        }
                                    };
                                }
                            }
                        }

                        // Callback the modal runs before redirecting. It checks whether the visit
                        // already has a task of this type with the same document number, and
                        // stores the outcome under RESULT_ADD_TASK.
                        vm.RedirectToPage = new System.Action(() =>
                        {
                            // The duplicate test uses the command's task parameter's NR_DOCUMENTO,
                            // not the task being built in the modal.
                            bool result = Visita.LISTA_TAREFAS.Any(e => e.ID_TIPO_TAREFA == found.ID_TIPO_TAREFA && e.NR_DOCUMENTO == task.NR_DOCUMENTO);


                            // The alert is posted to the main thread, so the stored result does
                            // not wait for the user to dismiss it.
                            if (result)
                                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                                {
                                    string message = "";
                                    if (found.ID_TIPO_TAREFA == 2)
                                    {
                                        trailEvent(18);
                                        message = "Troca cabo senha aberta, insira outro número de NF";
                                    }
                                    else
                                    {
                                        message = "Já existe um serviço com este número de nota fiscal, altere para outra nota fiscal já cadastrada";
                                    }
                                    await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("Atenção", message, "Ok");
                                });
                            // Set runs whether or not a duplicate was found, so a false result is
                            // stored as well.
                            Set("RESULT_ADD_TASK", result);
                        });

                        // The modal gets this same command, so saving can trigger the add flow
                        // again.
                        vm.SaveAddTaskCommand = AddTaskCommand;

                        // For type 2, if the visit has any photo whose Chamado is empty, the modal
                        // receives only the photos with an empty Chamado and Etapa equal to 1.
                        if (found.ID_TIPO_TAREFA == 2
                            && Visita.Fotos?.Any(x => x.Chamado == string.Empty) == true)
                        {
                            vm.Fotos = Visita.Fotos.Where(x => x.Chamado == string.Empty && x.Etapa == 1).ToList();
                        }
                        else
                        {
                            if (Visita != null)
                            {
                                // For other cases, the first file entry registered for this task
                                // type becomes a single-photo list with its file and URL. With no
                                // entry, vm.Fotos is left as the modal holds it.
                                var arquivosTipoTarefa = Visita.ARQUIVOS_TIPO_TAREFA.Where(x => x.ID_TIPO_TAREFA == found.ID_TIPO_TAREFA).FirstOrDefault();

                                if (arquivosTipoTarefa != null)
                                {
                                    vm.Fotos = new List<AnexoFoto>();
                                    vm.Fotos.Add(new AnexoFoto()
                                    {
                                        Arquivo = arquivosTipoTarefa.Arquivo,
                                        Url = arquivosTipoTarefa.TK_DS_URL,
                                    });
                                }
                            }
                        }

                        Logger.I("FOTOS_ALTERNATIVE_FLOW", "Fotos list size in ADD_TASK activity Context => " + vm.Fotos.Count);

                        // The modal is always offered the task types with type ID 5, whatever type
                        // is being added.
                        vm.Tarefas = AppData.ListaTipoTarefa.Where(x => x.ID_TIPO_TAREFA == 5).ToList();
                    });

                    Logger.I("DISARPADOR_TAREFAS", "[Encerrou execução único] => UpdateStatusPageModel->AddTaskCommand->PushModal<AddTaskPageModel>");
                }
                catch (Exception e)
                {
                    Logger.E(e);
                    return;
                }
                Logger.I("DISARPADOR_TAREFAS", "[Saiu evento Tarefa Residencial] => UpdateStatusPageModel->AddTaskCommand");
                // Runs only when the modal returned without throwing. The inner catch returns
                // before this line.
                RefreshCommand.Execute(null);
            }
            catch (Exception e)
            {
                Logger.E(e);
                return;
            }
            finally
            {
                // The finally runs after both success and logged failures, so the visit in edit
                // tracks this page's visit whenever it is not null.
                if (Visita != null)
                {
                    AppData.VisitaEmEdicao = Visita;
                    Logger.I("--END-ADD_TAREFA--", "Visita:{" + Visita.ID_CHAMADO + "} - Id_TarefaAdd: " + task.ID_TIPO_TAREFA);
                    Logger.I("REGENERAR_LOGS", "Finalzando ADD Tarefa, setando Visita Desse Hash na Visita => UpdateStatusPageModel->AddTaskCommand");
                }

                IsBusy = false;
            }
        });

        /// <summary>
        /// Removes a task on a background thread. It calls the service, drops the type's
        /// orientation images and the task from the visit, and re-caches the visit. Any failure
        /// shows an alert.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Command<Services.Responses.VisitaPrestador.Tarefa> RemoveTaskCommand => new Command<Services.Responses.VisitaPrestador.Tarefa>(async (task) =>
        {
            await ExecuteSafeAsync(async () =>
            {
                // Task.Run moves the service call and cache write off the calling thread. The
                // lambda returns Unit.Default so that it has a value result.
                await Task.Run(async () =>
                {
                    try
                    {
                        IsBusy = true;

                        // A false service result is turned into an exception, so it takes the same
                        // alert path as a thrown error. The local list is then left unchanged.
                        if (!await Service.RemoverTarefa(Visita, task))
                            throw new Exception();

                        if (Visita.LISTA_TAREFAS_IMAGENS_ORIENTACAO == null)
                        {
                            Visita.LISTA_TAREFAS_IMAGENS_ORIENTACAO = new List<Services.Responses.VisitaPrestador.TarefaImagemOrientacao>();
                        }

                        // ToList takes a snapshot before removing. Removing from a List while
                        // enumerating it would throw InvalidOperationException.
                        foreach (var i in Visita.LISTA_TAREFAS_IMAGENS_ORIENTACAO
                            .Where(x => x.ID_TIPO_TAREFA == task.ID_TIPO_TAREFA)
                            .ToList())
                            Visita.LISTA_TAREFAS_IMAGENS_ORIENTACAO.Remove(i);

                        // Removal by Remove uses the task's equality, so the exact instance
                        // passed, or an equal one, is taken out.
                        Visita.LISTA_TAREFAS.Remove(task);

                        // The cache is written only after the service and local removals all
                        // succeeded.
                        await CacheManager.CacheChamado(Visita);
                    }
                    catch (Exception e)
                    {
                        // The alert is posted to the main thread because this code runs on a
                        // thread-pool thread. It shows only if the current page is a ContentPage.
                        Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                        {
                            await (GetCurrentPage() as Xamarin.Forms.ContentPage)?.DisplayAlert("Error ao remover tarefa", "Não foi possível remover a tarefa", "Ok");
                        });
                    }

                    // Reached after both success and failure, because the catch does not rethrow.
                    IsBusy = false;
                    return Unit.Default;
                });
            });
        });

        /// <summary>
        /// Opens the edit-task modal on the same visit and task instances. It also passes the
        /// save-or-remove command and the delete-confirmation interaction through to the modal.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Command<Services.Responses.VisitaPrestador.Tarefa> EditTaskCommand => new Command<Services.Responses.VisitaPrestador.Tarefa>(async (task) =>
        {
            await ExecuteSafeAsync(async () =>
            {
                await PushModal<EditTaskPageModel>(vm =>
                {
                    vm.Visita = Visita;
                    vm.Task = task;
                    vm.SaveRemoveTaskCommand = SaveRemoveTaskCommand;
                    vm.ConfirmDeleteInteraction = ConfirmDeleteInteraction;
                });
            });
        });

        /// <summary>
        /// Opens a read-only view modal on the same visit and task instances.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Command<Services.Responses.VisitaPrestador.Tarefa> ViewTaskCommand => new Command<Services.Responses.VisitaPrestador.Tarefa>(async (task) =>
        {
            await ExecuteSafeAsync(async () =>
            {
                await PushModal<ViewTaskPageModel>(vm =>
                {
                    vm.Visita = Visita;
                    vm.Task = task;
                });
            });
        });

        /// <summary>
        /// Shows the task's video URL in a popup page through Rg.Plugins.Popup navigation.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Command<Services.Responses.VisitaPrestador.Tarefa> VideoTaskCommand => new Command<Services.Responses.VisitaPrestador.Tarefa>(async (task) =>
        {
            await ExecuteSafeAsync(async () =>
            {
                await PopupNavigation.Instance.PushAsync(new VideoPopupPage(task.VideoTarefa.TK_DS_URL));
            });
        });

        /// <summary>
        /// Main status flow. The parameter, named function, only feeds the materials switch and
        /// SelectingTask. The status acted on is read from the visit itself. Unlike SetTaskCommand,
        /// this passes ignoreIfBusy: true.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Command<StatusMobile?> UpdateStatusCommand => new Command<StatusMobile?>(async function =>
        {
            await ExecuteSafeAsync(async () =>
            {
                Logger.I("ALTERACAOSTATUS", "Chamado:" + Visita.ID_CHAMADO + " STATUS:" + Visita.ID_STATUS_MOBILE.ToString());
                // The status is captured before any await, so later changes to Visita do not
                // affect which branch runs.
                StatusMobile? status = Visita.ID_STATUS_MOBILE;

                // Task types are fetched once and kept in AppData. Later runs reuse the stored
                // list.
                if (AppData.ListaTipoTarefa == null)
                {
                    var tarefas = await Service.GetTarefas(MaterialCached.ClientHash);

                    AppData.ListaTipoTarefa = tarefas.ToList();
                }

                var seegp = false;
                var tarefaNobreak = false;
                var tarefaRadioFrequencia = false;

                absRS absRSPage = RIOTHANTPage as absRS;

                foreach (var task in Visita.LISTA_TAREFAS)
                {
                    if (task.ID_TIPO_TAREFA == 61)
                    {
                        tarefaRadioFrequencia = true;
                    }

                    if (task.ID_TIPO_TAREFA == 73)
                    {
                        tarefaNobreak = true;
                    }

                    if ((task.ID_TIPO_TAREFA == 6 || task.ID_TIPO_TAREFA == 8) && Gp.Any(a => Visita.LISTA_TAREFAS.Any(l => l.ID_TIPO_TAREFA == 2)))
                    {
                        seegp = true;
                    }


                    if (absRSPage != null && seegp && tarefaNobreak && tarefaRadioFrequencia)
                        break;
                }

                Logger.I("REGENERAR_LOGS", "Iniciando Relize/Aceite => UpdateStatusPageModel->UpdateStatusCommand");

                #region DistribuicaoStatusDOCUSED
                // A second status run returns here while the flag is 1, before any material
                // loading, navigation or checklist.
                if (System.Threading.Interlocked.CompareExchange(ref RegressiveUpdateStatus, 1, 0) == 1)
                {
                    return;
                }
                // Material is fetched only when neither the page cache nor AppData holds any. The
                // first returned item becomes the cached material, and the whole list goes to
                // AppData.
                if (MaterialCached == null && AppData.Material.Any() == false)
                {
                    var stateService = AppData.ServiceState;

                    var material = await stateService.GetMaterial(AppData.ClientHash, Visita.CHAMADO.CHAMADO_DEFEITO);

                    if (material.IsSuccess && material.Data != null)
                    {
                        if (material != null && material.Data != null && material.Data.Count > 0)
                        {
                            MaterialCached = material.Data.FirstOrDefault();
                            AppData.Material = material.Data;
                        }
                    }
                }

                // When the cached material's InfoEFlow starts with TEMPLATE1 and has more than ten
                // characters, the page leaves for a web layout instead. That return skips the
                // accept, refresh and status screens.
                if (MaterialCached?.InfoEFlow?.StartsWith("TEMPLATE1") == true)
                {
                    if (MaterialCached.InfoEFlow.Length > 10 && !string.IsNullOrEmpty(MaterialCached.InfoEFlow?.Substring(10)))
                    {
                        var encryptedUrl = MaterialCached.InfoEFlow?.Substring(10);
                        // The text after the first ten characters is the base address. The hash
                        // token and call ID are appended as query parameters.
                        var url = $"{encryptedUrl}?hash={AppData.HashToken}&ch={Visita.ID_CHAMADO}";
                        await App.MainView.Navigation.PushAsync(new WebNavigationLayout(Visita, url));
                        return;
                    }
                }
                #endregion
                // Accept failures are only logged, so the flow still resets, refreshes and opens
                // the status switch below. Any status other than DISTRIBUIDO without its own
                // checklist below first queues the generic checklist.
                if (status == StatusMobile.DISTRIBUIDO)
                {
                    try
                    {
                        var startTime = DateTime.Now;
                        Logger.I("REGENERAR_LOGS", "Iniciar Service.AcceptVisit => UpdateStatusPageModel->UpdateStatusCommand");

                        // The accept is awaited. Its duration in milliseconds is logged from
                        // DateTime.Now before and after the call.
                        await ServicePooling.Transform().AcceptVisit(Visita);

                        Logger.I("REGENERAR_LOGS", "Finalizar Service.AcceptVisit => UpdateStatusPageModel->UpdateStatusCommand");
                        Logger.I("REGENERAR_LOGS", "Tempo para finalizar Service.AcceptVisit => " + (DateTime.Now - startTime).TotalMilliseconds + "ms");
                    }
                    catch (Exception e)
                    {
                        Logger.E(e);
                    }
                }
                else if (status != StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE
                    && status != StatusMobile.SERVICO_INICIADO
                    && status != StatusMobile.VISITA_CANCELADA_BLOQUEADA_LEAD_TIME)
                {
                    ShowChecklistCommand.Execute(new ChecklistViewModel()
                    {
                        Visita = Visita,
                    });
                }

                // The VISITA_EM_CORREÇÃO key is reset on every status run that gets this far.
                Reset("VISITA_EM_CORREÇÃO");

                RefreshCommand.Execute(null);

                // Without the replacement service, the materials switch is stored as true only
                // when the parameter is POSVISITA or VISITA_CONCLUIDA. A null parameter stores
                // false.
                if (ControleServicoReposicao._ServicoActivated != true)
                {
                    await Set(SelectChecklistMaterialsSwitch.Key, function.HasValue && (function.Value == StatusMobile.VISITA_POSVISITA || function.Value == StatusMobile.VISITA_CONCLUIDA));
                }

                // Three statuses each open a checklist whose photos and questions come from the
                // visit's attachment for that status. Every other status opens the status-change
                // modal.
                switch (status)
                {
                    case StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE:
                        // The Anexos indexer is read for this status, so an attachment must exist
                        // for it.
                        _visitaLostNotAtHome = Visita.Anexos[StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE];
                        if (LoggerHelper.Shared.IsIosStaging())
                        {
                            await LoggerHelper.LogIos("Clicou acessar checklist - visita perdida - destinatário ausente");
                        }
                        // This callback runs before the checklist opens, and only when it has been
                        // set.
                        OnVerifyDataAppleBug?.Invoke();
                        Logger.I("ButtonCheckList", "[ID-CHAMADO: " + Visita.ID_CHAMADO + "][ID-VISITA: " + Visita.ID_VISITA + "][Status-França-Leva-Rio-de-Janeiro: " + Visita.ID_STATUS_MOBILE + "]");

                        ShowChecklistCommand.Execute(new ChecklistViewModel()
                        {
                            Status = StatusMobile.VISITA_PERDIDA_DESTINATARIO_AUSENTE,
                            Fotos = _visitaLostNotAtHome.Fotos,
                            Visita = Visita,
                            Questionario = _visitaLostNotAtHome.Perguntas,
                            NeedCASReview = true,
                            CompletionHandler = new Action(Finish),
                        });
                        Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK DESTINATARIO AUSENTE -> ACEITOU -> ENVIADO PRO CHECKLIST");
                        break;

                    case StatusMobile.SERVICO_INICIADO:
                        {
                            var anexo = Visita.Anexos[StatusMobile.SERVICO_INICIADO];

                            Logger.I("ButtonCheckList", "[ID-CHAMADO: " + Visita.ID_CHAMADO + "][ID-VISITA: " + Visita.ID_VISITA + "][Status-França-Joanesburgo-Rio: " + Visita.ID_STATUS_MOBILE + "]");

                            // Every photo of the visit is tagged INIC before the started-service
                            // checklist opens.
                            foreach (var foto in Visita.Fotos)
                            {
                                foto.Chamado = "INIC";
                            }

                            ShowChecklistCommand.Execute(new ChecklistViewModel()
                            {
                                Status = StatusMobile.SERVICO_INICIADO,
                                Fotos = anexo.Fotos,
                                Visita = Visita,
                                Questionario = anexo.Perguntas,
                                CompletionHandler = new Action(Finish),
                            });
                            Logger.I("ALTERACAOSTATUS", $"[ID-CHAMADO:{Visita.ID_CHAMADO}][ID-VISITA:{Visita.ID_VISITA_TAKI}] CLICK SERVICO INICIADO -> ACEITOU -> ENVIADO PRO CHECKLIST");
                            break;
                        }

                    case StatusMobile.VISITA_CANCELADA_BLOQUEADA_LEAD_TIME:
                        ShowChecklistCommand.Execute(new ChecklistViewModel()
                        {
                            Status = StatusMobile.VISITA_CANCELADA_BLOQUEADA_LEAD_TIME,
                            Fotos = Visita.Anexos[StatusMobile.VISITA_CANCELADA_BLOQUEADA_LEAD_TIME].Fotos,
                            Visita = Visita,
                            Questionario = Visita.Anexos[StatusMobile.VISITA_CANCELADA_BLOQUEADA_LEAD_TIME].Perguntas,
                            NeedCASReview = true,
                            CompletionHandler = new Action(Finish),
                        });
                        break;
                    // The modal factory runs code synchronously. It waits for the main-thread page
                    // read, then builds the CSV and the per-document notifications.
                    default:
                        await PushModal<StatusChangeViewModel>(() =>
                        {
                            var currentPage = new Xamarin.Forms.ContentPage();
                            // The current page is read on the main thread before the view model
                            // is built.
                            MainThread.InvokeOnMainThreadAsync(() =>
                            {
                                currentPage = GetCurrentPage() as Xamarin.Forms.ContentPage;
                            }).GetAwaiter().GetResult();

                            string csvData = "";
                            // Because && binds tighter than ||, the replacement-service flag alone
                            // enters this block, even when LISTA_TAREFAS is null. Any exception in
                            // the notification step is logged and does not block the modal.
                            if ((Visita.LISTA_TAREFAS != null)
                                && (SelectChecklistMaterialsSwitch.Value == true
                                || status == StatusMobile.REINSTALADO_ARQUIVO_RECUSADO)
                                || ControleServicoReposicao._ServicoActivated)
                            {
                                try
                                {
                                    var list = SalvarNotificacoes(Visita.LISTA_TAREFAS);

                                    // Only the first notification produced is added on each run,
                                    // grouped under the call's CPF/CNPJ.
                                    if (list.Count > 0)
                                    {
                                        string cpfCnpj = Visita.CHAMADO.CPFCNPJ;
                                        // An empty or null CPF/CNPJ is grouped under "0".
                                        if (string.IsNullOrEmpty(cpfCnpj)) { cpfCnpj = "0"; }

                                        // A document with no existing group starts one, with a
                                        // one-element array.
                                        if (NotificacoesTarefaCadastroCPF.Where(c => c.CPFCNPJ.Equals(cpfCnpj)).Count() == 0)
                                        {
                                            NotificacoesTarefaCadastroCPF.Add(new Services.Responses.VisitaPrestador.NotificacoesTarefaCadastroCPF
                                            {
                                                CPFCNPJ = cpfCnpj,
                                                DadosTarefaValidacao = new Services.Responses.VisitaPrestador.NotificacaoTarefa[]
                                                {
                                                    list.FirstOrDefault()
                                                }
                                            });

                                        }
                                        else
                                        {
                                            // An existing group gets the new notification appended
                                            // to a copy of its array.
                                            var objetide = NotificacoesTarefaCadastroCPF.Where(c => c.CPFCNPJ.Equals(cpfCnpj)).FirstOrDefault();
                                            var novolist = objetide.DadosTarefaValidacao.ToList();
                                            novolist.Add(list.FirstOrDefault());

                                            objetide.DadosTarefaValidacao = novolist.ToArray();

                                            // Filtering out the group and adding it back moves the
                                            // updated group to the end of the list.
                                            NotificacoesTarefaCadastroCPF = NotificacoesTarefaCadastroCPF.Where(c => !c.CPFCNPJ.Equals(cpfCnpj)).ToList();
                                            NotificacoesTarefaCadastroCPF.Add(objetide);
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Logger.E(e);
                                }

                                // The CSV is built only when the visit has at least one task and
                                // one of the three conditions holds. This re-check guards the null
                                // case that the outer condition lets through.
                                if (Visita != null && Visita.LISTA_TAREFAS != null &&
                                    Visita.LISTA_TAREFAS.Count > 0 &&
                                    (SelectChecklistMaterialsSwitch.Value == true ||
                                    status == StatusMobile.REINSTALADO_ARQUIVO_RECUSADO ||
                                    ControleServicoReposicao._ServicoActivated == true))
                                    csvData = ConcatenatedData(Visita.LISTA_TAREFAS.ToList());
                            }

                            // The modal's completion handler goes back and re-runs this command.
                            // Its redirect handler only goes back.
                            return new StatusChangeViewModel()
                            {
                                Status = status,
                                Visita = Visita,
                                ShowSelectChecklistMaterialsSwitch = SelectChecklistMaterialsSwitch,
                                SelectingTask = function.HasValue && (function.Value == StatusMobile.VISITA_POSVISITA || function.Value == StatusMobile.VISITA_CONCLUIDA),
                                CurrentPage = currentPage,
                                arqRecusado = status == StatusMobile.REINSTALADO_ARQUIVO_RECUSADO,
                                CsvData = csvData,
                                RedirectToPage = async () =>
                                {
                                    await BackCommand.ExecuteAsync();
                                },
                                CompletionHandler = async () =>
                                {
                                    await BackCommand.ExecuteAsync();
                                    await UpdateStatusCommand.ExecuteAsync();
                                },
                            };
                        });
                        break;
                }
            },
            ignoreIfBusy: true);
        });


        /// <summary>
        /// Reloads the view for the visit's client and call IDs on a thread-pool thread. Visita
        /// must be non-null when it runs.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Command RefreshCommand => new Command(async () => await ExecuteSafeAsync(async () =>
        {
            await Task.Run(async () =>
            {
                await InitializeView(Visita.Visit_Id_Client, Visita.Visit_Id_Service_Call);
            });
        }
        ));

        /// <summary>
        /// Checklist completion handler. It remembers the current page, goes back, and re-runs the
        /// status update only if going back changed the current page.
        /// </summary>
        private async void Finish()
        {
            var currentPage = GetCurrentPage();

            await BackCommand.ExecuteAsync();

            if (currentPage != GetCurrentPage())
                await UpdateStatusCommand.ExecuteAsync();
        }

        /// <summary>
        /// Sync handler for the shared list. When the shown visit has left the list, it switches to
        /// the visit in edit. When the visit is still there and nothing is in edit, it rebinds to
        /// the list's equal instance and refreshes.
        /// </summary>
        private async void AppData_VisitaListChanged(object sender, EventArgs e)
        {
            // Contains uses the visit's equality, as the FirstOrDefault below does, so an equal
            // but separate instance still counts as present.
            if (AppData.VisitaList.Contains(Visita) == false)
            {
                Visita = AppData.VisitaEmEdicao;
            }
            else if (AppData.VisitaEmEdicao == null)
            {
                Visita = AppData.VisitaList.FirstOrDefault(x => x.Equals(Visita));
                RefreshCommand.Execute(null);
            }
        }

        public override void OnBusyChanged(bool isBusy)
        {
        }

        #region TEST
        /// <summary>
        /// Builds one notification per task with a document number. Then, for each such task, it
        /// gathers the tasks that have files and share its document number into the first
        /// notification with that number, and appends a report file entry to the task.
        /// </summary>
        public IList<Notificacoes> SalvarNotificacoes(IEnumerable<Services.Responses.VisitaPrestador.Tarefa> tarefaSF)
        {
            List<Notificacoes> result = new List<Notificacoes>();

            // Tasks without NR_DOCUMENTO are skipped in both passes.
            foreach (var item in tarefaSF)
            {
                if (item.NR_DOCUMENTO != null)
                {
                    // Type 5 notifications carry the attachment photo name and URL. Other types
                    // carry the task type ID instead.
                    if (item.ID_TIPO_TAREFA == 5)
                    {
                        result.Add(new Notificacoes
                        {
                            NR_DOCUMENTO = item.NR_DOCUMENTO,
                            FotoDestino1 = item?.Attachment?.Foto.Arquivo.Name,
                            FotoUrl1 = item?.Attachment?.Foto.Url,
                        });
                    }

                    else
                    {

                        result.Add(new Notificacoes
                        {
                            NR_DOCUMENTO = item.NR_DOCUMENTO,
                            ID_TIPO_TAREFA = item.ID_TIPO_TAREFA,
                        });
                    }



                }
            }

            // Example: a single task with document "10" that has files. The first pass yields one
            // notification. This pass adds that task to the notification's TarefaValidacao,
            // appends a report entry to it, and sets ControleExibicao.
            foreach (var itemF in tarefaSF)
            {
                var adicionaFoto = false;
                if (itemF.NR_DOCUMENTO != null)
                {
                    foreach (var item in tarefaSF)
                    {
                        // A match needs files on the inner task and the same document number as
                        // the outer task.
                        if (item.FotoTarefa().Any() && item.NR_DOCUMENTO != null && itemF.NR_DOCUMENTO == item.NR_DOCUMENTO)
                        {
                            // The trust flag is taken from the first task of the same type, so
                            // every task of that type ends up with that task's value.
                            item.IsTrusted = tarefaSF.FirstOrDefault(x => x.ID_TIPO_TAREFA == item.ID_TIPO_TAREFA)?.IsTrusted == true;
                            // The first notification with this document number receives the task.
                            // The first pass guarantees that such a notification exists.
                            result.FirstOrDefault(x => x.NR_DOCUMENTO == item.NR_DOCUMENTO).TarefaValidacao.Add(item);
                            adicionaFoto = true;
                        }
                    }
                    if (adicionaFoto == true)
                    {
                        // The report entry uses the first task in the whole list that has files
                        // and a document number, not necessarily the outer task.
                        var auxlist = tarefaSF.Where(c => c.FotoTarefa().Any() && c.NR_DOCUMENTO != null).ToList();
                        int idTipoTarefa = auxlist.FirstOrDefault().ID_TIPO_TAREFA;
                        // The URL is BlobHash, then the call ID, "/2/", the type ID and a slash.
                        // For call 123 and type 6 the tail is "123/2/6/". The file name is the
                        // LDOM_REL preference, or "tarefa", the type ID and VisitaPrestador.rdk
                        // when that preference is empty.
                        itemF.FotoTarefa().Add(
                            new Services.Responses.VisitaPrestador.TarefaArquivos
                            {
                                ID_TIPO_TAREFA = auxlist.FirstOrDefault().ID_TIPO_TAREFA,
                                ID_TIPO_TAREFA_ARQUIVO = auxlist.FirstOrDefault().ID_TIPO_TAREFA,
                                DS_TIPO = "RELATORIO",
                                DS_TIPO_TAREFA = auxlist.FirstOrDefault().DS_TIPO_TAREFA,
                                TK_DS_URL = Services.HashService.BlobHash + Visita.ID_CHAMADO + "/2/" + idTipoTarefa + "/",
                                Selected = true,
                                Arquivo = new Arquivo
                                {
                                    Name = Xamarin.Essentials.Preferences.Get("LDOM_REL", "") == ""
                                    ? ("tarefa" + idTipoTarefa + VisitaPrestador.rdk)
                                    : Xamarin.Essentials.Preferences.Get("LDOM_REL", ""),
                                }
                            });

                        // Type 77 also gets a second report entry with a fixed CSV file name.
                        if (idTipoTarefa == 77)
                            itemF.FotoTarefa().Add(
                                new Services.Responses.VisitaPrestador.TarefaArquivos
                                {
                                    ID_TIPO_TAREFA = idTipoTarefa,
                                    ID_TIPO_TAREFA_ARQUIVO = idTipoTarefa,
                                    DS_TIPO = "RELATORIO",
                                    DS_TIPO_TAREFA = auxlist.FirstOrDefault().DS_TIPO_TAREFA,
                                    TK_DS_URL = Services.HashService.BlobHash + Visita.ID_CHAMADO + "/2/" + idTipoTarefa + "/",
                                    Selected = true,
                                    Arquivo = new Arquivo
                                    {
                                        Name = "mapaRetritivo.csv"
                                    }
                                });

                        // Every task that has files and a document number is marked for display,
                        // not just the ones matched above.
                        foreach (var item in auxlist)
                        {

                            item.ControleExibicao = true;
                        }

                    }
                }
            }

            return result;


        }
        #endregion

        /// <summary>
        /// Concatenates one CSV fragment per task-type match. It returns an empty string when
        /// WZDATA.INSTANCE or its CSV list is missing.
        /// </summary>
        private string ConcatenatedData(List<Services.Responses.VisitaPrestador.Tarefa> addedMaterialFlow)
        {
            var csvData = string.Empty;
            var digitalInvoiceCode = string.Empty;
            // Both the instance and its CSV list must exist. Otherwise no fragment is generated.
            if (WZDATA.INSTANCE != null && WZDATA.INSTANCE.CSVDATALIST != null)
            {


                foreach (var item in addedMaterialFlow)
                {
                    foreach (var task in AppData.ListaTipoTarefa.Where(x => x.ID_TIPO_TAREFA == item.ID_TIPO_TAREFA))
                    {
                        // The loop keeps the last invoice's SAP code. A type with no invoices
                        // reuses the code left from the previous type, which starts empty.
                        foreach (var invoice in task.Fatura)
                        {
                            digitalInvoiceCode = invoice.CO_SAP_FATURAMENTO;
                        }

                        var csvList = WZDATA.INSTANCE.CSVDATALIST;
                        // The CSV list is checked again inside the loop, so an empty list adds
                        // nothing for any task.
                        if (csvList != null && csvList.Count > 0)
                        {
                            // Each fragment is generated from the visit's service call ID, the
                            // task type ID and the current invoice code, and is appended to the
                            // result in task order.
                            String csvTaskId = ArquivoPageModel.GenerateCSVData(Visita.Visit_Id_Service_Call, int.Parse(item.ID_TIPO_TAREFA.ToString()), digitalInvoiceCode);
                            csvData += csvTaskId;
                        }
                    }
                }
            }
            return csvData;
        }

        /// <summary>
        /// True when the visit already has any task with the same type ID. The document number is
        /// not compared, and a null task list throws.
        /// </summary>
        public bool IsCurrentTask(Services.Responses.VisitaPrestador.Tarefa task)
        {
            return Visita.LISTA_TAREFAS.Where(x => x.ID_TIPO_TAREFA == task.ID_TIPO_TAREFA).FirstOrDefault() != null;
        }
    }
}
