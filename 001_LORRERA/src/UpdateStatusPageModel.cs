/*
 * Drives the in-progress screen of one service visit: it loads the visit being edited, tracks the
 * client's arrival answer, and lets the user add or remove tasks and materials. On construction it
 * restores the visit's attachments from AppData.VisitaEmEdicao, writes the result back to both
 * AppData and Visita, and then fetches the visit's checklist. Most state is derived reactively
 * from Visita, CurrentStatus and ClientArrived. Add and remove flows send a selection page that
 * saves back through this model's Save commands into TrySave. FecharChamado closes the visit as
 * missed by reusing SetStatus.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using FFImageLoading.Forms;
using ReactiveUI;
using Rg.Plugins.Popup.Extensions;
using LORRERA.API;
using static LORRERA.CustomElements.UpdateStatusComponent;
using LORRERA.Services;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Linq;
using Plugin.Connectivity;
using Service = LORRERA.Services.JSONServices;
using LORRERA.Helpers;
using System.Reactive.Disposables;
using LORRERA.Models;
using Xamarin.Essentials;
using System.Reactive.Threading.Tasks;
using PCLStorage;
using File = PCLStorage.FileSystem;
using Path = System.IO.Path;
using LORRERA.Pages;
using LORRERA.CustomElements;

namespace LORRERA
{
    [Xamvvm.DisableCache]
    public partial class UpdateStatusPageModel : LORRERAPageModel
    {
        private const string ID_CORPORATE_CLIENT_MUST_HAVE_PICTURE = "156";

        #region interactions

        /// <summary>
        /// Each interaction lets the model ask the view for an answer and await it. The view must
        /// register a handler before Handle is called, or ReactiveUI throws
        /// UnhandledInteractionException.
        /// </summary>
        private readonly Interaction<string, Unit> _InvalidStatusInteraction;
        public Interaction<string, Unit> InvalidStatusInteraction => _InvalidStatusInteraction;

        /// <summary>
        /// Takes no input and answers yes or no.
        /// </summary>
        private readonly Interaction<Unit, bool> _VisitAlreadyInProgressInteraction;
        public Interaction<Unit, bool> VisitAlreadyInProgressInteraction => _VisitAlreadyInProgressInteraction;

        private readonly Interaction<string, bool> _ConfirmStatusChangeInteraction;
        public Interaction<string, bool> ConfirmStatusChangeInteraction => _ConfirmStatusChangeInteraction;

        private readonly Interaction<string, bool> _ConfirmDeleteInteraction;
        public Interaction<string, bool> ConfirmDeleteInteraction => _ConfirmDeleteInteraction;

        /// <summary>
        /// The view answers each EstimateInteractionStep with an int.
        /// </summary>
        private readonly Interaction<EstimateInteractionStep, int> _TimeEstimateInteraction;
        public Interaction<EstimateInteractionStep, int> TimeEstimateInteraction => _TimeEstimateInteraction;

        #endregion
        #region observable as property helpers

        /// <summary>
        /// Assigned in the constructor by ToProperty from CurrentStatus, so the getter returns the
        /// latest value of that pipeline.
        /// </summary>
        private ObservableAsPropertyHelper<bool> _IsStatusUpdatesVisible;
        public bool IsStatusUpdatesVisible => _IsStatusUpdatesVisible.Value;

        #endregion

        #region properties

        /// <summary>
        /// Written back by the CurrentStatus and task-list pipeline in the constructor. Other
        /// pipelines compare it by the enum's numeric order.
        /// </summary>
        private LORRERA.API.StatusMobile _CurrentStatus;
        public LORRERA.API.StatusMobile CurrentStatus
        {
            get { return _CurrentStatus; }
            set { this.RaiseAndSetIfChanged(ref _CurrentStatus, value); }
        }

        /// <summary>
        /// The central state of the page. Several constructor pipelines filter out null and react
        /// to each new instance assigned here. Changes to the visit's own properties do not fire
        /// them.
        /// </summary>
        private LORRERA.Services.Responses.VisitaPrestador _Visita;
        public LORRERA.Services.Responses.VisitaPrestador Visita
        {
            get { return _Visita; }
            set { this.RaiseAndSetIfChanged(ref _Visita, value); }
        }

        ICommand _OpenEditTaskCommand;
        public ICommand OpenEditTaskCommand
        {
            get { return _OpenEditTaskCommand; }
            private set { this.RaiseAndSetIfChanged(ref _OpenEditTaskCommand, value); }
        }

        ICommand _OpenAddTaskCommand;
        public ICommand OpenAddTaskCommand
        {
            get { return _OpenAddTaskCommand; }
            private set { this.RaiseAndSetIfChanged(ref _OpenAddTaskCommand, value); }
        }

        ICommand _SaveAddTaskCommand;
        public ICommand SaveAddTaskCommand
        {
            get { return _SaveAddTaskCommand; }
            private set { this.RaiseAndSetIfChanged(ref _SaveAddTaskCommand, value); }
        }

        ICommand _SaveRemoveTaskCommand;
        public ICommand SaveRemoveTaskCommand
        {
            get { return _SaveRemoveTaskCommand; }
            private set { this.RaiseAndSetIfChanged(ref _SaveRemoveTaskCommand, value); }
        }

        ICommand _OpenEditMaterialCommand;
        public ICommand OpenEditMaterialCommand
        {
            get { return _OpenEditMaterialCommand; }
            private set { this.RaiseAndSetIfChanged(ref _OpenEditMaterialCommand, value); }
        }

        ICommand _OpenAddMaterialCommand;
        public ICommand OpenAddMaterialCommand
        {
            get { return _OpenAddMaterialCommand; }
            private set { this.RaiseAndSetIfChanged(ref _OpenAddMaterialCommand, value); }
        }

        ICommand _SaveAddMaterialCommand;
        public ICommand SaveAddMaterialCommand
        {
            get { return _SaveAddMaterialCommand; }
            private set { this.RaiseAndSetIfChanged(ref _SaveAddMaterialCommand, value); }
        }

        ICommand _SaveRemoveMaterialCommand;
        public ICommand SaveRemoveMaterialCommand
        {
            get { return _SaveRemoveMaterialCommand; }
            private set { this.RaiseAndSetIfChanged(ref _SaveRemoveMaterialCommand, value); }
        }
        ICommand _OpenMapCommand;
        public ICommand OpenMapCommand
        {
            get { return _OpenMapCommand; }
            private set { this.RaiseAndSetIfChanged(ref _OpenMapCommand, value); }
        }

        ICommand _SetStatusCommand;
        public ICommand SetStatusCommand
        {
            get { return _SetStatusCommand; }
            set { this.RaiseAndSetIfChanged(ref _SetStatusCommand, value); }
        }

        ICommand _DetailsCommand;
        public ICommand DetailsCommand
        {
            get { return _DetailsCommand; }
            set { this.RaiseAndSetIfChanged(ref _DetailsCommand, value); }
        }

        ICommand _ClientArrivedCommand;
        public ICommand ClientArrivedCommand
        {
            get { return _ClientArrivedCommand; }
            set { this.RaiseAndSetIfChanged(ref _ClientArrivedCommand, value); }
        }

        private string _CurrentNotFoundChecklist;
        public string CurrentNotFoundChecklist
        {
            get { return _CurrentNotFoundChecklist; }
            set { this.RaiseAndSetIfChanged(ref _CurrentNotFoundChecklist, value); }
        }

        ICommand _OpenPhotoScheduleModal;
        public ICommand OpenPhotoScheduleModal
        {
            get { return _OpenPhotoScheduleModal; }
            set { this.RaiseAndSetIfChanged(ref _OpenPhotoScheduleModal, value); }
        }

        /// <summary>
        /// Moves from WAITING to WaitingForYes or WaitingForNo through the two client commands. It
        /// returns to WAITING on a second tap or when that command's 20-second timer fires.
        /// </summary>
        UpdateStatusWaitingStateEnum _ClientArrived;
        public UpdateStatusWaitingStateEnum ClientArrived
        {
            get { return _ClientArrived; }
            set { this.RaiseAndSetIfChanged(ref _ClientArrived, value); }
        }

        ICommand _ClientNotAppearedCommand;
        public ICommand ClientNotAppearedCommand
        {
            get { return _ClientNotAppearedCommand; }
            set { this.RaiseAndSetIfChanged(ref _ClientNotAppearedCommand, value); }
        }

        bool _IsStatusEditable;
        public bool IsStatusEditable
        {
            get { return _IsStatusEditable; }
            set { this.RaiseAndSetIfChanged(ref _IsStatusEditable, value); }
        }

        bool _IsUpdatingLayout;
        public bool IsUpdatingLayout
        {
            get { return _IsUpdatingLayout; }
            set { this.RaiseAndSetIfChanged(ref _IsUpdatingLayout, value); }
        }

        bool _IsUpdatingACaminho;
        public bool IsUpdatingACaminho
        {
            get { return _IsUpdatingACaminho; }
            set { this.RaiseAndSetIfChanged(ref _IsUpdatingACaminho, value); }
        }

        bool _IsEstimatingArrival;
        public bool IsEstimatingArrival
        {
            get { return _IsEstimatingArrival; }
            set { this.RaiseAndSetIfChanged(ref _IsEstimatingArrival, value); }
        }



        private ObservableAsPropertyHelper<bool> _IsCurrentChamado;
        public bool IsCurrentChamado => _IsCurrentChamado.Value;

        int _Minutes;
        public int Minutes
        {
            get { return _Minutes; }
            set { this.RaiseAndSetIfChanged(ref _Minutes, value); }
        }

        ChecklistAgendamentoResponse _Checklist;
        public ChecklistAgendamentoResponse Checklist
        {
            get { return _Checklist; }
            set { this.RaiseAndSetIfChanged(ref _Checklist, value); }
        }

        bool _EditableTask;
        public bool EditableTask
        {
            get { return _EditableTask; }
            set { this.RaiseAndSetIfChanged(ref _EditableTask, value); }
        }

        private bool NeedRemoteEstimate;
        #endregion

        #region ctor

        public UpdateStatusPageModel()
        {
            IsUpdatingLayout = false;
            IsUpdatingACaminho = false;
            IsEstimatingArrival = false;
            NeedRemoteEstimate = true;
            Minutes = -1;
            // The command parameter is the status key passed to SetStatus. FecharChamado calls
            // SetStatus directly with "visita-perdida" instead of going through this command.
            SetStatusCommand = ReactiveCommand.CreateFromTask<string>(SetStatus);

            _InvalidStatusInteraction = new Interaction<string, Unit>();
            _VisitAlreadyInProgressInteraction = new Interaction<Unit, bool>();

            _ConfirmDeleteInteraction = new Interaction<string, bool>();
            _ConfirmStatusChangeInteraction = new Interaction<string, bool>();
            _TimeEstimateInteraction = new Interaction<EstimateInteractionStep, int>();

            PageTitle = "Em Andamento";
            HasBackButton = true;
            PageTitleVisible = true;
            HasMenuButton = true;
            TabBarVisible = false;
            QuickBarVisible = true;
            // Writes the backing field directly, so no change notification is raised while the
            // object is still being built.
            _Checklist = null;
            EditableTask = false;


            // Back navigation closes the page as a modal instead of using the default back
            // command.
            GoBackCommand = GoBackModalCommand;
            // WhenAnyValue emits the current value at once, which is null here, and then one value
            // per assignment. Subscribers that need a visit filter out the null.
            var _whenVisitaChanged = this.WhenAnyValue(x => x.Visita);

            OpenPhotoScheduleModal = ReactiveCommand.CreateFromTask(PushToPhotos);

            // True only while a visit is loaded, the app has a call in progress, and both share
            // the same ID_VISITA_TAKI. A null on either side yields false rather than a match.
            _whenVisitaChanged
                .CombineLatest(this.AppData
                .CurrentStats.WhenAnyValue(x => x.ChamadoEmAndamento), (v, ce) => v != null && ce != null && v.ID_VISITA_TAKI == ce.ID_VISITA_TAKI)
                            .ToProperty(this, x => x.IsCurrentChamado, out _IsCurrentChamado);
            this.WhenAnyValue(x => x.Visita).Where(x => x != null).Subscribe(React_WhenVisitaChanged);


            // A property chain through Visita emits nothing while Visita is null, so this fires
            // only once a visit exists. After that it fires on each change of any of the four
            // values. ToTuple converts the value tuple into the Tuple type that
            // SetIsStatusEditable takes, and the editable flag is refreshed before the early
            // return.
            this.WhenAnyValue(x => x.ClientArrived, v => v.Visita.Date, x => x.Visita.ID_STATUS_MOBILE, x => x.IsCurrentChamado)
                .Subscribe(tuple =>
            {
                SetIsStatusEditable(tuple.ToTuple());
                if (!IsCurrentChamado)
                    return;

                switch (tuple.Item1)
                {
                    case UpdateStatusWaitingStateEnum.WaitingForYes:
                        break;
                    case UpdateStatusWaitingStateEnum.WaitingForNo:
                        break;
                    case UpdateStatusWaitingStateEnum.WaitingForNoBeenRedirected:
                        break;
                    default:
                    case UpdateStatusWaitingStateEnum.WAITING:
                        break;
                }
            });

            // Passes only the status id. There is no DistinctUntilChanged, so assigning a new
            // visit with the same status still calls the handler.
            this.WhenAnyValue(x => x.Visita).Where(x => x != null).Select(x => x.ID_STATUS_MOBILE).Subscribe(React_WhenChamadoEmAndamentoStatusMobileChanged);
            this.WhenAnyValue(x => x.Visita).Where(x => x != null).Subscribe(x =>
            {
            });
            // Fires at once with the default status and then on each change.
            this.WhenAnyValue(x => x.CurrentStatus).Subscribe(React_WhenStatusStatusChanged);

            // Compares enum values numerically. The updates area is visible only for statuses
            // ordered before ORDEM_CRIADA, including the initial default.
            _IsStatusUpdatesVisible = this.WhenAnyValue(x => x.CurrentStatus).Select(v => v < API.StatusMobile.ORDEM_CRIADA).ToProperty(this, x => x.IsStatusUpdatesVisible);

            // The two branches order their work differently. On iOS both requests start together,
            // so the checklist is requested for VisitaEmEdicao as it was before the restore
            // replaces it. Elsewhere the restore is awaited inside the loading modal, and the
            // checklist is requested for the restored visit.
            if (Device.RuntimePlatform == "iOS")
            {
                JSONServices.Current.RestaurarAnexosVisita(this.AppData.VisitaEmEdicao)
                    .Subscribe(a =>
                {
                    this.AppData.VisitaEmEdicao = a;
                    this.Visita = a;
                });
                Service
                    .ChecklistAgendamento(this.AppData.VisitaEmEdicao)
                    .ToObservable()
                    .Subscribe(a => Checklist = a);
            }
            else
            {
                this.ShowLoadingModal(async () =>
                {
                    var savedVisita = await JSONServices.Current.RestaurarAnexosVisita(this.AppData.VisitaEmEdicao);
                    this.AppData.VisitaEmEdicao = savedVisita;
                    this.Visita = savedVisita;

                    // Starts after AppData.VisitaEmEdicao has been replaced by the restored visit,
                    // so the checklist matches the visit now shown.
                    var checklistDataObs = Service
                    .ChecklistAgendamento(this.AppData.VisitaEmEdicao)
                    .ToObservable().Subscribe(a => Checklist = a);
                });
            }
            // Two-tap toggle. The first tap from WAITING marks the client present, starts the reset
            // timer and sets the ARRIVED waiting state, which hides the stopwatch and offers the
            // start of the service. A tap while a WaitingFor state is pending only clears it back
            // to WAITING. Nothing is sent here.
            ClientArrivedCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (ClientArrived == UpdateStatusWaitingStateEnum.WAITING)
                {
                    ClientArrived = UpdateStatusWaitingStateEnum.WaitingForYes;

                    // Device.StartTimer runs the callback once after 20 seconds, because it
                    // returns false. It resets only a still-pending WaitingFor state. Each first
                    // tap starts its own timer. So a timer from an earlier tap can reset a later
                    // pending state: tap at 0s, second tap at 5s, tap again at 10s, and the state
                    // goes back to WAITING at 20s.
                    Device.StartTimer(TimeSpan.FromSeconds(20), () =>
                   {
                       if (ClientArrived == UpdateStatusWaitingStateEnum.WaitingForYes || ClientArrived == UpdateStatusWaitingStateEnum.WaitingForNo)
                           ClientArrived = UpdateStatusWaitingStateEnum.WAITING;

                       return false;
                   });

                    // Awaited only on the first tap, after the state has already changed, so the
                    // view sees WaitingForYes before the stopwatch work finishes.
                    await AddStopwatch();
                }
                else
                {
                    // Any other state, such as WaitingForNoBeenRedirected, is left as it is.
                    if (ClientArrived == UpdateStatusWaitingStateEnum.WaitingForYes || ClientArrived == UpdateStatusWaitingStateEnum.WaitingForNo)
                        ClientArrived = UpdateStatusWaitingStateEnum.WAITING;
                }
            });

            // Mirrors ClientArrivedCommand, using WaitingForNo and the NOT_APPEARED waiting state,
            // which offers the missed visit.
            ClientNotAppearedCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (ClientArrived == UpdateStatusWaitingStateEnum.WAITING)
                {
                    ClientArrived = UpdateStatusWaitingStateEnum.WaitingForNo;

                    Device.StartTimer(TimeSpan.FromSeconds(20), () =>
                   {
                       if (ClientArrived == UpdateStatusWaitingStateEnum.WaitingForYes || ClientArrived == UpdateStatusWaitingStateEnum.WaitingForNo)
                           ClientArrived = UpdateStatusWaitingStateEnum.WAITING;

                       return false;
                   });

                    // Unlike the arrival command, this one removes the stopwatch.
                    await RemoveStopwatch();
                }
                else
                {
                    if (ClientArrived == UpdateStatusWaitingStateEnum.WaitingForYes || ClientArrived == UpdateStatusWaitingStateEnum.WaitingForNo)
                        ClientArrived = UpdateStatusWaitingStateEnum.WAITING;
                }
            });


            // Emits the visit's scheduled task ids each time a non-null visit is assigned.
            IObservable<IList<string>> tasksChanged = this.WhenAnyValue(x => x.Visita)
                .Where(visita => visita != null)
                .Select(visita => visita.LST_TAREFA_PROGRAMADA);

            // CombineLatest emits nothing until a non-null visit has arrived, and then re-runs on
            // each status change or new visit. SubscribeOn only moves the subscription itself to
            // the main thread. Callbacks still run on the thread where the sources emit.
            this.WhenAnyValue(x => x.CurrentStatus)
                .CombineLatest(tasksChanged, (status, _) => status)
                .SubscribeOn(RxApp.MainThreadScheduler)
                .Subscribe(status =>
                {
                    // Applies only while the status is DESLOCAMENTO and the visit has at least one
                    // scheduled task id.
                    if (status == StatusMobile.DESLOCAMENTO && Visita.LST_TAREFA_PROGRAMADA != null && Visita.LST_TAREFA_PROGRAMADA.Count > 0)
                    {
                        Visita.LISTA_TAREFAS = Visita.LISTA_TAREFAS ?? new ObservableCollection<VisitaPrestador.Tarefa>();

                        // Scheduled ids, converted by GetInt, that have no task of the same type
                        // yet. For example, scheduled ["3","7"] with an existing task of type 3
                        // gives ["7"].
                        var _listToDelete = this.Visita.LST_TAREFA_PROGRAMADA.Where(x => this.Visita.LISTA_TAREFAS
                                                                            .All(y => y.ID_TIPO_TAREFA != x.GetInt()))
                                                                            .ToList();

                        // Each missing scheduled type gets a placeholder task with
                        // ID_VISITA_TAKI_TAREFA -1 and quantity 0. Once added, later runs no
                        // longer find it missing, so placeholders are not duplicated.
                        foreach (var _taskIdToDelete in _listToDelete)
                            Visita.LISTA_TAREFAS.Add(new VisitaPrestador.Tarefa { ID_VISITA_TAKI_TAREFA = -1,
                                                                                TIPO_TAREFA = new VisitaPrestador.TipoTarefa { DESCRICAO = "** ROTINA PADRÃO **" },
                                                                                QUANTIDADE = 0,
                                                                                ID_TIPO_TAREFA = _taskIdToDelete.GetInt() });

                        // After the placeholder step every scheduled id has a matching task.
                        // ADICIONAL flips between 0 and 1, where any value other than 1 becomes 1.
                        // Each run flips it again: a task at 1 becomes 0, and a second run makes
                        // it 1. A duplicated scheduled id is flipped twice and ends unchanged.
                        foreach (var e in Visita.LST_TAREFA_PROGRAMADA)
                        {
                            var _item = Visita.LISTA_TAREFAS.FirstOrDefault(x => x.ID_TIPO_TAREFA == e.GetInt());

                            if (_item != null)
                                _item.ADICIONAL = _item.ADICIONAL == 1 ? 0 : 1;
                        }
                    }

                    // Writing back the same value raises no change through RaiseAndSetIfChanged,
                    // so this does not re-trigger the pipeline.
                    this.CurrentStatus = status;
                });
            // Opens the task's own page once the service has started: its quantity, executed or
            // not (with the reason), the photos its type asks for, and its removal. Before that a
            // tap shows the task's photos.
            OpenEditTaskCommand = ReactiveCommand.CreateFromTask<VisitaPrestador.Tarefa, Unit>(AddTaskCommandExecute);
            // Receives the dictionary produced by the selection page and hands it to TrySave under
            // the "addtask" key.
            SaveAddTaskCommand = ReactiveCommand.CreateFromTask<Dictionary<int, int>>(async r =>
            await TrySave(r, "addtask")
            );


            // Builds the selection page from GetSelectableTasks, which already excludes task types
            // the visit has. ConfigureAwait(true) resumes on the captured context, so the page is
            // set up and pushed from there.
            OpenAddTaskCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(async (v) =>
            {
                var selectTask = new SelectItemsPageModel();
                selectTask.ForceRealoadExternal = false;

                // Each row is the id as text, the name and "1".
                selectTask.AllItemsSource = (await GetSelectableTasks().ConfigureAwait(true))
                                            .Select(x => new[] { x.Id.ToString(), x.Name, "1" })
                                            .ToList();
                // The selection page's save runs SaveAddTaskCommand on this model, closing the
                // loop back to TrySave.
                selectTask.SaveCommandPage = SaveAddTaskCommand;
                selectTask.SuccessText = "Adicionar";
                selectTask.AddiotionalTitle = "Adição de Tarefas";

                return await PushPageModel(selectTask);
            });

            SaveAddMaterialCommand = ReactiveCommand.CreateFromTask<Dictionary<int, int>>(async r =>
             await TrySave(r, "addmaterial")
            );


            // Unlike tasks, materials already on the visit are filtered out here by ID_MATERIAL.
            // Any exception while building or pushing the page ends the command with Unit.Default,
            // and no page is shown.
            OpenAddMaterialCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(async r =>
            {

                try
                {
                    var selectMaterials = new SelectItemsPageModel();
                    selectMaterials.ForceRealoadExternal = false;
                    selectMaterials.foo = true;

                    selectMaterials.AllItemsSource = (await GetSelectableMaterials().ConfigureAwait(true))
                        .Where(x => Visita.LISTA_MATERIAIS.All(y => y.ID_MATERIAL != x.Id))
                        .Select(x => new[] { x.Id.ToString(), x.Name, "1" })
                        .ToList();
                    selectMaterials.SuccessText = "Adicionar";
                    selectMaterials.SaveCommandPage = SaveAddMaterialCommand;
                    selectMaterials.AddiotionalTitle = "Adição de Materiais";
                    return await PushPageModel(selectMaterials);
                }
                catch (Exception e)
                {
                    return Unit.Default;
                }
            });



            // The parameter is passed untyped to TrySave under the "removetask" key.
            SaveRemoveTaskCommand = ReactiveCommand.CreateFromTask<object, Unit>(async r =>
            await TrySave(r, "removetask")
            );

            // The parameter is passed untyped to TrySave under the "removematerial" key.
            SaveRemoveMaterialCommand = ReactiveCommand.CreateFromTask<object, Unit>(async r =>
             await TrySave(r, "removematerial")
            );
            // Opens the material's edit popup (quantity, removal) once the service has started.
            OpenEditMaterialCommand = ReactiveCommand.CreateFromTask<VisitaPrestador.Material, Unit>(RemoveMaterialCommandExecute);
        }


        #endregion


        /// <summary>
        /// Marks the visit SERVICO_INICIADO and installs it in both Visita and AppData, with
        /// HasGroupedTaskDone set, before calling SetStatus("visita-perdida"). SetStatus therefore
        /// runs last and finds all of that state already updated. Assigning Visita also fires the
        /// constructor's visit pipelines.
        /// </summary>
        public async Task FecharChamado(VisitaPrestador visita)
        {
            visita.ID_STATUS_MOBILE = API.StatusMobile.SERVICO_INICIADO;
            this.Visita = visita;
            this.AppData.VisitaEmEdicao = visita;
            this.AppData.HasGroupedTaskDone = true;
            await SetStatus("visita-perdida");
        }

        /// <summary>
        /// Returns the task types that can still be added: active ones the visit does not have yet.
        /// If FL_TAREFAS equals false it returns an empty list without any request.
        /// </summary>
        private async Task<IEnumerable<SelectableItemWithQuantity>> GetSelectableTasks()
        {
            if (Visita.FL_TAREFAS == false)
                return Enumerable.Empty<SelectableItemWithQuantity>();

            IList<VisitaPrestador.TipoTarefa> _answer;

            try
            {
                // A null response is treated as an empty type list.
                ListaTipoTarefaResponse answer = await Service.GetListTipoTarefaCached(Visita.ID_VISITA_TAKI);
                _answer = answer == null ? new List<VisitaPrestador.TipoTarefa>() : answer.LST_TIPO_TAREFA;
            }
            catch (Exception)
            {
                // Any failure of the cached request falls back to the types stored on the visit,
                // or to an empty list.
                _answer = Visita.LISTA_TIPO_TAREFAS ?? new List<VisitaPrestador.TipoTarefa>();
            }

            // Keeps types with ATIVO == 1 and no existing task of that type. When the visit has no
            // task list, all active types are kept. For example, types 2 and 5 active and 9
            // inactive, with a task of type 5, gives only 2. ToArray fixes the result, so later
            // edits to the visit's tasks do not change it.
            return _answer.Where(x => x.ATIVO == 1 &&
                                         (Visita.LISTA_TAREFAS == null ||
                                          Visita.LISTA_TAREFAS.Any(y => y.ID_TIPO_TAREFA == x.ID_TIPO_TAREFA) == false))
                          .Select(x => new SelectableItemWithQuantity { Id = x.ID_TIPO_TAREFA, Name = x.DESCRICAO })
                          .ToArray();
        }
    }
}
