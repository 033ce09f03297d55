/*
 * Lets the user choose a technician, date and time for a visit, then either distribute it directly
 * or open a negotiation modal. Reactive pipelines built in the constructor watch Visita,
 * TecnicoSelecionado, Date, DS_HORARIO and IsBusy. They check the typed time against the visit
 * period, refresh the technician list and enable or disable the two accept commands. A non-null
 * Visita also updates the title, may show a distribute alert and loads the checklist through
 * Service. After either accept path, the caller-supplied UpdateCommand runs with the visit,
 * AppData is told about Date, and a modal is popped.
 */
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.XamForms;
using Rg.Plugins.Popup.Services;
using LORRERA.API;
using LORRERA.CustomElements;
using LORRERA.Models;
using LORRERA.Services;
using LORRERA.Services.Responses;
using LORRERA.PageModels;
using System.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public class SimpleAcceptAndDistributePageModel : LORRERAPageModel
    {
        DateTime _Date;
        public DateTime Date
        {
            get { return _Date; }
            set { this.RaiseAndSetIfChanged(ref _Date, value); }
        }

        VisitaPrestador _Visita;
        public VisitaPrestador Visita
        {
            get { return _Visita; }
            set { this.RaiseAndSetIfChanged(ref _Visita, value); }
        }

        string _DS_HORARIO;
        public string DS_HORARIO
        {
            get { return _DS_HORARIO; }
            set { this.RaiseAndSetIfChanged(ref _DS_HORARIO, value); }
        }

        /// <summary>
        /// Starts true, so the accept commands are not blocked by time validation before the
        /// DS_HORARIO subscription first recomputes it.
        /// </summary>
        bool _DS_HORARIO_VALID = true;
        public bool DS_HORARIO_VALID
        {
            get { return _DS_HORARIO_VALID; }
            set { this.RaiseAndSetIfChanged(ref _DS_HORARIO_VALID, value); }
        }

        private PrestadorTecnico _TecnicoSelecionado;
        public PrestadorTecnico TecnicoSelecionado
        {
            get => _TecnicoSelecionado;
            set => this.RaiseAndSetIfChanged(ref _TecnicoSelecionado, value);
        }

        private IList<PrestadorTecnico> _ListaTecnicos;
        public IList<PrestadorTecnico> ListaTecnicos
        {
            get => _ListaTecnicos;
            set => this.RaiseAndSetIfChanged(ref _ListaTecnicos, value);
        }

        private ICommand _UpdateListaTecnicosCommand;
        public ICommand UpdateListaTecnicosCommand
        {
            get => _UpdateListaTecnicosCommand;
            private set => this.RaiseAndSetIfChanged(ref _UpdateListaTecnicosCommand, value);
        }

        private ICommand _AcceptCommand;
        public ICommand AcceptCommand
        {
            get => _AcceptCommand;
            private set => this.RaiseAndSetIfChanged(ref _AcceptCommand, value);
        }

        private ICommand _AcceptWithConditionsCommand;
        public ICommand AcceptWithConditionsCommand
        {
            get => _AcceptWithConditionsCommand;
            set => this.RaiseAndSetIfChanged(ref _AcceptWithConditionsCommand, value);
        }

        private ICommand _OpenPhotoScheduleModal;
        public ICommand OpenPhotoScheduleModal
        {
            get => _OpenPhotoScheduleModal;
            set => this.RaiseAndSetIfChanged(ref _OpenPhotoScheduleModal, value);
        }

        /// <summary>
        /// Stays null until the first ChecklistAgendamento response for a non-null Visita arrives
        /// through the pipeline at the end of the constructor.
        /// </summary>
        readonly ObservableAsPropertyHelper<ChecklistAgendamentoResponse> _Checklist;
        public ChecklistAgendamentoResponse Checklist => _Checklist.Value;

        private ICommand _UpdateCommand;

        public SimpleAcceptAndDistributePageModel() : base()
        {
            HasBackButton = true;
            HasMenuButton = false;
            QuickBarVisible = true;
            PageTitle = "Chamado";
            PageTitleVisible = true;

            // Reads Visita when the command runs, so it expects a visit to have been assigned
            // first.
            OpenPhotoScheduleModal = ReactiveCommand.CreateFromTask(async () =>
            {
                await PushModal<PhotosSchedulePageModel>((x) =>
                {
                    x.ID_VISITA_TAKI = this.Visita.ID_VISITA_TAKI;
                    x.ID_CHAMADO = this.Visita.ID_CHAMADO;
                });
            });

            //Página de visita
            this.WhenAnyValue(x => x.Visita)
                .Where(x => x != null)
                .Select(x => x.ID_CHAMADO)
                .Subscribe(text => PageTitle = $"Chamado {text}");
            // The popup appears only for visits with FL_TAREFAS while the stored preference still
            // reads "0", which is also the default when the key is absent.
            this.WhenAnyValue(x => x.Visita)
                .Where(x => x != null)
                .Subscribe(async x =>
                {
                    var distributeShown = Preferences.Get("check_dont_show_distribute", "0");
                    if (x.FL_TAREFAS && distributeShown == "0")
                    {
                        await PopupNavigation.Instance.PushAsync(new DistributeAlertPopup());
                    }
                });

            //Alert popup //selecao de tecnico

            var hasTecnico = this.WhenAnyValue(x => x.TecnicoSelecionado)
                .Select(x => x != null);

            // The combined value ignores the technician and only checks Date. A change to either
            // one reloads the list once Date is past year 2000; the default DateTime (year 1)
            // never triggers it. CombineLatest waits until both sources have emitted, and
            // WhenAnyValue emits the current value at once.
            hasTecnico
                .CombineLatest(this.WhenAnyValue(x => x.Date), (tecnico, date) => date.Year > 2000)
                .Subscribe((obj) =>
                {
                    if (obj)
                    {
                        this.UpdateListaTecnicos(Unit.Default);
                    }
                });

            // Only the exact string "00:00" counts as no time; a null DS_HORARIO passes this
            // check.
            var canSendSolicitation = this.WhenAnyValue(x => x.DS_HORARIO)
                .Select(x => x != "00:00");
            var canTryToDistribute = this.WhenAnyValue(x => x.Visita)
                .Select(x => x != null && x.ExibeHorario);

            // True when the visit does not show a time field, or when a real time was entered.
            // Example: ExibeHorario true and DS_HORARIO "00:00" gives !true || false = false,
            // which disables both accept commands.
            var isTypeTimeRequired = canSendSolicitation.CombineLatest(canTryToDistribute, (a, b) => !b || a);

            // Enabled only with a technician selected, no operation in progress, a time that is
            // valid for the period, and the time requirement above met.
            var distributeCommanExecution = hasTecnico
                .CombineLatest(this.WhenAnyValue(x => x.IsBusy), (a, b) => a && !b)
                .CombineLatest(this.WhenAnyValue(x => x.DS_HORARIO_VALID), (a, b) => a && b)
                .CombineLatest(isTypeTimeRequired, (a, b) => a && b);

            // Starts as the same condition as direct distribution; the Emergencial feature flag
            // may add a further restriction below.
            var commandExecute = distributeCommanExecution;
            // Recomputes DS_HORARIO_VALID on every DS_HORARIO change and pushes it into the
            // command conditions. Accepted ranges by ID_VISITA_PERIODO: 1 is hours 8–10 or exactly
            // 11:00; 2 is 13–17 or 18:00; 3 is 18 or later, or 00:00; 4 is 8–17 or 18:00. Any
            // other period leaves the time valid. Example for period 1: 10:45 is valid, 11:00 is
            // valid, 11:01 is not.
            this.WhenAnyValue(x => x.DS_HORARIO).Subscribe((x) =>
            {
                var DS_HORARIO_VALID = true;
                if (Visita != null)
                {
                    // Hour and minute come from the first and last ':'-separated parts, so "9:30"
                    // gives 9 and 30.
                    int horaInt = int.Parse(DS_HORARIO.Split(':').First());
                    int minutoInt = int.Parse(DS_HORARIO.Split(':').Last());

                    if (Visita.ID_VISITA_PERIODO == 1)
                    {
                        if (horaInt < 8 || horaInt > 10)
                        {
                            if (!(horaInt == 11 && minutoInt == 0))
                            {
                                DS_HORARIO_VALID = false;
                            }
                        }
                    }

                    if (Visita.ID_VISITA_PERIODO == 2)
                    {
                        if (horaInt < 13 || horaInt > 17)
                        {
                            if (!(horaInt == 18 && minutoInt == 0))
                            {
                                DS_HORARIO_VALID = false;
                            }
                        }
                    }

                    if (Visita.ID_VISITA_PERIODO == 3)
                    {
                        if (horaInt < 18)
                        {
                            if (!(horaInt == 0 && minutoInt == 0))
                            {
                                DS_HORARIO_VALID = false;
                            }
                        }
                    }

                    if (Visita.ID_VISITA_PERIODO == 4)
                    {
                        if (
                            horaInt < 8 || horaInt > 17)
                        {
                            if (!(horaInt == 18 && minutoInt == 0))
                            {
                                DS_HORARIO_VALID = false;
                            }
                        }
                    }
                }
                else
                {
                    // Without a visit, only "00:00" is valid; a null time keeps the default true.
                    if (DS_HORARIO != null)
                    {
                        DS_HORARIO_VALID = DS_HORARIO == "00:00";
                    }
                }
                this.DS_HORARIO_VALID = DS_HORARIO_VALID;
            });

            // With the flag on, AcceptWithConditions is disabled for a null Visita and for
            // emergency visits (FL_EMERGENCIAL equal to 1).
            if (FeatureFlags.Current.Emergencial)
            {
                commandExecute = distributeCommanExecution.CombineLatest(this.WhenAnyValue(x => x.Visita).Select(xs =>
                {
                    if (xs == null) return false; //se null, o botão será desabilitado
                                                  //se o tipo de solicitação for emergecial, desativar o botão, de outro modo, ativar
                    return xs.TIPO_VISITA.FL_EMERGENCIAL != 1;
                }), (a, b) => a && b);//se uma das duas voltar false, o botão ficará desativado
            }


            UpdateListaTecnicosCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(UpdateListaTecnicos);
            // Direct distribution uses the base condition, so the emergency restriction never
            // applies to it.
            AcceptCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(Accept, distributeCommanExecution);

            AcceptWithConditionsCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(AcceptWithConditions, commandExecute);


            // Each non-null Visita starts one ChecklistAgendamento call, and SelectMany forwards
            // results to Checklist in the order they complete.
            this.WhenAnyValue(x => x.Visita)
                .Where(x => x != null)
                .SelectMany(visita => Service.ChecklistAgendamento(Visita).ToObservable())
                               .ToProperty(this, x => x.Checklist, out _Checklist);


        }

        /// <summary>
        /// When the proxied server is offline, this shows the offline message and returns without
        /// navigating. Otherwise, inside the loading modal, it opens the negotiation page with the
        /// current visit, technician and time. It also hands over a completion handler that does
        /// the status update and refresh work once negotiation ends.
        /// </summary>
        async Task<Unit> AcceptWithConditions(Unit a)
        {
            if (Service.IsProxiedServerOffline)
            {
                await OfflineInteraction.Handle(ServerOfflineMessage);
                return Unit.Default;
            }

            await ShowLoadingModal(async () =>
            {
                await PushModal<NegociacaoPageModel>((model) =>
                {
                    model.Visita = Visita;
                    model.Tecnico = TecnicoSelecionado;
                    model.DS_HORARIO = DS_HORARIO;
                    model.OnCompletionHandler = async (success, needStatusUpdate) =>
                    {
                        // The status is sent only when the negotiation page asks for it; a failed
                        // call shows an alert and the handler carries on with the refresh steps.
                        if (needStatusUpdate)
                        {
                            try
                            {
                                // A successful negotiation marks the visit CONFIRMADO, otherwise
                                // NEGADO, keeping the technician and time that were chosen here.
                                await Service.AlteraDadosVisita(Visita.ID_VISITA_TAKI, TecnicoSelecionado.ID_PRESTADOR_TECNICO, success ? StatusMobile.CONFIRMADO : StatusMobile.NEGADO, null, DS_HORARIO, null, null);
                            }
                            catch (Exception ex)
                            {
                                await (this.GetCurrentPage() as ContentPage).DisplayAlert("Ops!", "Problemas na alteração de dados de visita", "Ok");
                            }
                        }

                        if (UpdateCommand != null)
                        {
                            UpdateCommand.Execute(this.Visita);
                        }
                        this.GetCurrentPage();

                        // Asks the JSON service to refresh the visit lists, then records the date
                        // so AppData can react to it.
                        JSONServices.Current.RequestVisitasUpdate();

                        AppData.DateEventHappened(Date);

                        await this.PopModal();
                    };
                });
            });

            return Unit.Default;
        }

        /// <summary>
        /// Runs on the main thread because it assigns the bound ListaTecnicos. Technicians come
        /// from AppData.CurrentStats, each with NumberOfVisits taken from
        /// ChamadosAtivosPorTecnico[technician id][day offset], or 0 when either key is absent. A
        /// null Tecnicos collection yields an empty list.
        /// </summary>
        async Task<Unit> UpdateListaTecnicos(Unit a)
        {
            return await Device.InvokeOnMainThreadAsync(() =>
            {
                var stats = this.AppData.CurrentStats;
                List<PrestadorTecnico> tecnicos = null;

                // Whole days from today to Date. Example: Date two days ahead gives 2, so the
                // counts stored under key 2 are used; past dates give negative offsets.
                var days = (this.Date - DateTime.Today).Days;

                if (stats.Tecnicos != null)
                {
                    // Only the list is new: the technician objects are those held in stats, so
                    // resetting and setting NumberOfVisits also changes them there.
                    tecnicos = new List<PrestadorTecnico>(stats.Tecnicos);

                    foreach (var tecnico in tecnicos)
                    {
                        tecnico.NumberOfVisits = 0;
                        if (stats.ChamadosAtivosPorTecnico.ContainsKey(tecnico.ID_PRESTADOR_TECNICO))
                        {
                            var dict = stats.ChamadosAtivosPorTecnico[tecnico.ID_PRESTADOR_TECNICO];
                            if (dict.ContainsKey(days))
                            {
                                //Getting Stats
                                tecnico.NumberOfVisits = dict[days];
                            }
                        }
                    }
                }
                else
                {
                    tecnicos = new List<PrestadorTecnico>();
                }

                // Sorted by name without regard to case, using ordinal comparison.
                tecnicos.Sort((x, y) => string.Compare(x.NM_PRESTADOR_TECNICO, y.NM_PRESTADOR_TECNICO, StringComparison.OrdinalIgnoreCase));

                this.ListaTecnicos = tecnicos;

                return Unit.Default;
            });
        }

        /// <summary>
        /// Direct distribution. Offline handling matches AcceptWithConditions. Otherwise it sends
        /// DISTRIBUIDO with the selected technician and time, shows an alert if that call throws,
        /// then runs UpdateCommand, records the date and pops the modal whether or not the call
        /// succeeded.
        /// </summary>
        async Task<Unit> Accept(Unit a)
        {
            if (Service.IsProxiedServerOffline)
            {
                await OfflineInteraction.Handle(ServerOfflineMessage);
                return Unit.Default;
            }

            // Captured before any await, so the id sent is the one selected when the command
            // started.
            var selectedTecnico = this.TecnicoSelecionado;

            await this.ShowLoadingModal(async () =>
            {
                try
                {
                    await Service.AlteraDadosVisita(Visita.ID_VISITA_TAKI, selectedTecnico.ID_PRESTADOR_TECNICO, StatusMobile.DISTRIBUIDO, null, DS_HORARIO, null, null);
                }
                catch (Exception ex)
                {
                    await (this.GetCurrentPage() as ContentPage).DisplayAlert("Ops!", "Problemas na alteração de dados de visita", "Ok");
                }
            });
            if (this.UpdateCommand != null)
            {
                this.UpdateCommand.Execute(this.Visita);
            }
            AppData.DateEventHappened(Date);

            await this.PopModal();
            return Unit.Default;
        }


        /// <summary>
        /// Set by whoever opens this page; both accept paths execute it with the current Visita and
        /// skip it when null.
        /// </summary>
        public ICommand UpdateCommand
        {
            get => _UpdateCommand;
            set => this.RaiseAndSetIfChanged(ref _UpdateCommand, value);
        }
    }

}
