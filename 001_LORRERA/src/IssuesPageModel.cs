/*
 * Loads and shows one day's visits for the signed-in technician and keeps the day's route and
 * schedule state in step with them. Setting Date clears AllItems and, after a half-second
 * throttle, calls Update, which fetches visits from Service and stores them only if Date still
 * matches the requested day. Reactive pipelines in the constructor derive the grouped Items,
 * empty-state flags, sync-error and scheduling flags from AllItems. While visits exist, the day's
 * route is fetched and polled every 15 seconds as long as its status is pending or processing.
 * ScheduleConfirm checks start times, renumbers and caches visits, then confirms them with the
 * server; OpenDetails opens the status-update modal for visits in the listed statuses.
 */
#undef RELEASE
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Flurl;
using ReactiveUI;
using DorvoLio.Utils;
using LORRERA.API;
using LORRERA.Custom_Elements.StopWatchControl;
using LORRERA.Helpers;
using LORRERA.Services;
using LORRERA.Services.Responses;
using static LORRERA.Services.WebService;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamvvm;
using static ReactiveUI.WhenAnyMixin;

namespace LORRERA
{
    [DisableCache]
    public class IssuesPageModel : LORRERAPageModel, ITimeAwareModel
    {
        /// <summary>
        /// Raised by ReprogramarConfirm with ManualEntry; the view's handler supplies the int,
        /// which ReprogramarConfirm discards.
        /// </summary>
        readonly Interaction<EstimateInteractionStep, int> _TimeEstimateInteraction;
        public Interaction<EstimateInteractionStep, int> TimeEstimateInteraction { get { return _TimeEstimateInteraction; } }

        /// <summary>
        /// Carries a message text for the view to show; ScheduleConfirm uses it for validation
        /// failures and for the confirm result.
        /// </summary>
        readonly Interaction<string, Unit> _ScheduleConfirmInteraction;
        public Interaction<string, Unit> ScheduleConfirmInteraction { get { return _ScheduleConfirmInteraction; } }

        /// <summary>
        /// True only when no technician-visible visit exists and the page is not busy, so the empty
        /// state stays hidden while a load is running.
        /// </summary>
        ObservableAsPropertyHelper<bool> _NoItems;
        public bool NoItems { get { return _NoItems.Value; } }

        /// <summary>
        /// Same zero-count test as NoItems but without the IsBusy condition.
        /// </summary>
        ObservableAsPropertyHelper<bool> _NoItemsRaw;
        public bool NoItemsRaw { get { return _NoItemsRaw.Value; } }

        private ICommand _CallBaseCommand;
        public ICommand CallBaseCommand
        {
            get => _CallBaseCommand;
            private set => this.RaiseAndSetIfChanged(ref _CallBaseCommand, value);
        }

        /// <summary>
        /// Prevents the requested visit from being opened more than once: the
        /// OpenIssueDetailObservable subscription resets it to false, and the AllItems/VisitaTakiID
        /// pipeline sets it to true before it looks the visit up.
        /// </summary>
        private bool _OpenedVisitaTakiID;
        public bool OpenedVisitaTakiID
        {
            get => _OpenedVisitaTakiID;
            set => this.RaiseAndSetIfChanged(ref _OpenedVisitaTakiID, value);
        }

        /// <summary>
        /// True while CurrentRoute has status "pending" or "processing"; it starts the 15-second
        /// polling timer and is also the value that timer returns to decide whether to keep
        /// running.
        /// </summary>
        private bool _RouteProcessing = false;
        public bool RouteProcessing
        {
            get => _RouteProcessing;
            set => this.RaiseAndSetIfChanged(ref _RouteProcessing, value);
        }

        /// <summary>
        /// ID_VISITA_TAKI of a visit to open automatically once AllItems contains it.
        /// </summary>
        private string _VisitaTakiID;
        public string VisitaTakiID
        {
            get => _VisitaTakiID;
            set => this.RaiseAndSetIfChanged(ref _VisitaTakiID, value);
        }

        public IssuesPageModel()
        {
            AwareEvenOffline = true;

            // A date pushed from elsewhere in the app replaces Date, which in turn clears the list
            // and schedules a throttled reload through the Date subscriptions below.
            AppData.OpenIssuesDateObservable
                .Where(d => d != null && d.HasValue)
                .Subscribe(date => Date = date.Value);

            // OpenedVisitaTakiID is reset before VisitaTakiID is set, so the auto-open pipeline
            // treats the id as not yet opened even when the same id arrives again.
            AppData.OpenIssueDetailObservable
                .Where(d => !string.IsNullOrEmpty(d))
                .Subscribe(visitaTakiID =>
                    {
                        OpenedVisitaTakiID = false;
                        VisitaTakiID = visitaTakiID;
                    });

            // Each time the Chamados tab becomes current, the stopwatch is brought in line with
            // the in-progress visit's status and the list for the selected Date is reloaded.
            AppData.WhenAnyValue(a => a.CurrentTab)
                    .Where(tab => tab == AvailableTab.Chamados)
                    .Subscribe(async tab =>
                    {
                        var stopwatch = Xamvvm.XamvvmIoC.Resolve<IStopWatch>();
                        var currentStats = AppData.CurrentStats;

                        // The in-progress visit is waiting at the client but the stopwatch is not
                        // running, so it is resumed from the cached wait start; a default cached
                        // date resumes from the current time instead. With no cached entry, the
                        // stopwatch stays stopped.
                        if (currentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE == StatusMobile.EM_ESPERA_NO_CLIENTE && !stopwatch.IsRunning())
                        {
                            var save = CacheManager.GetCacheDataInicioTempEspera();
                            if (save != null)
                            {
                                await stopwatch.Resume(save.DataInicioTempEspera != default ? save.DataInicioTempEspera.Ticks : DateTime.Now.Ticks);
                            }
                        }
                        else
                        {
                            // The stopwatch is stopped only when the status is neither waiting at
                            // the client nor on the way; an A_CAMINHO visit leaves a running
                            // stopwatch running.
                            if (AppData.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE != StatusMobile.EM_ESPERA_NO_CLIENTE && AppData.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE != StatusMobile.A_CAMINHO)
                            {
                                if (stopwatch.IsRunning())
                                    stopwatch.Stop();
                            }
                        }

                        // Runs after the stopwatch check whichever branch was taken.
                        await Update(Date);
                    });

            PageTitle = "Chamados ativos";
            HasMenuButton = true;
            TabBarVisible = true;
            PageTitleVisible = true;
            QuickBarVisible = true;

            // Set before the Date subscriptions below are created, so each of them receives today
            // as its first value.
            Date = DateTime.Today;

            _ScheduleConfirmInteraction = new Interaction<string, Unit>();

            // Compares date parts only; deferSubscription false computes IsToday right away rather
            // than on first read.
            this.WhenAnyValue(x => x.Date)
                .Select(x => x.Date == DateTime.Today.Date)
                .ToProperty(this, x => x.IsToday, out _IsToday, initialValue: false, deferSubscription: false);

            // Back navigation is enabled only while Date is after today, so the earliest reachable
            // day is today: on today, x > today is false and the command is disabled.
            PrevDayCommand = ReactiveCommand.Create<DateTime>(() => Date = Date.AddDays(-1),
              canExecute: this.WhenAnyValue(x => x.Date).Select(x => x > DateTime.Today));

            // Forward navigation is enabled while Date is before today plus 4 days, so the last
            // reachable day is today + 4: from today + 3 one more step is allowed, then the
            // command disables.
            NextDayCommand = ReactiveCommand.Create<DateTime>(() => Date = Date.AddDays(1),
                canExecute: this.WhenAnyValue(x => x.Date).Select(x => x < DateTime.Today.AddDays(4)));

            OpenDetailsCommand = ReactiveCommand.CreateFromTask<VisitaPrestador, Unit>(OpenDetails);

            // Opens the phone dialer through a tel: URI built from AppData.CentralTelephone.
            CallBaseCommand = new Command(() => Launcher.OpenAsync(new System.Uri("tel://" + AppData.CentralTelephone)));
            _TimeEstimateInteraction = new Interaction<EstimateInteractionStep, int>();

            // Throttling means several quick Prev/Next presses within half a second trigger only
            // one Update, for the last date chosen.
            this.WhenAnyValue(x => x.Date).Throttle(TimeSpan.FromSeconds(0.5)).Subscribe(async date =>
                await Update(date).ConfigureAwait(false));

            // The list is cleared right away on every date change, so the previous day's visits
            // are not shown while the throttled reload is pending; the assignment is posted to the
            // main thread.
            this.WhenAnyValue(x => x.Date).Subscribe(date =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    AllItems = new List<VisitaPrestador>();
                });
            });

            // Period order used both for sorting and for grouping; a description not in this list
            // gets IndexOf -1 and so sorts before MANHÃ.
            List<string> ordem = new List<string> { "MANHÃ", "COMERCIAL", "TARDE", "NOITE" };

            // Builds Items from AllItems: sort, attach shared commands, keep only
            // technician-visible visits, group by period index, then title each group with its
            // period description ("DESCONHECIDO" when null) and sort it by NR_ORDEM_VISITA. Groups
            // appear in the order their first member appears in the sorted sequence.
            this.WhenAnyValue(x => x.AllItems)
              .Where(x => x != null)
              .Select(o => o.OrderBy(x =>
              {
                  // Sort key is the period index, plus 100 for an inactive visit, plus the visit
                  // order number (0 when null). Example: an active TARDE visit with order 3 gives
                  // 2 + 3 = 5; an inactive MANHÃ visit with order 1 gives 0 + 100 + 1 = 101, so it
                  // sorts after active visits whose key is below 101.
                  var ordem_periodo = ordem.IndexOf(x.VISITA_PERIODO.DESCRICAO);
                  if (!StatusMobileUtils.IsChamadoAtivo(x))
                      ordem_periodo += 100;
                  var itemsCount = AllItems.Count();
                  ordem_periodo += x.NR_ORDEM_VISITA.GetValueOrDefault();

                  return ordem_periodo;
              })
              .Select(x =>
              {
                  // Every visit carries the page's commands so each list cell can bind to them
                  // directly.
                  x.DetailsCommand = OpenDetailsCommand;
                  x.CallBaseCommand = CallBaseCommand;

                  return x;
              })
              .Where(x => StatusMobileUtils.VisivelProTecnico(x))
              .GroupBy(x => ordem.IndexOf(x.VISITA_PERIODO.DESCRICAO))
              .Select(p => new Grouping<string, VisitaPrestador>(p.FirstOrDefault().VISITA_PERIODO.DESCRICAO ?? "DESCONHECIDO",
                                p.OrderBy(x => x.NR_ORDEM_VISITA))))
            .ToProperty(this, x => x.Items, out _Items);

            // Reloads the current Date; disabled while IsBusy is true.
            RefreshCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(_ => Update(Date), this.WhenAnyValue(x => x.IsBusy).Select(x => !x));

            // Label pairs the given glyph string with the "VER MAPA" caption in white at size 14.
            LabelOpenMap = AppData.LabelWithImage("\uF278", "VER MAPA", Color.White, 14);

            OpenMapCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(async _ =>
                {
                    // The map page receives the whole AllItems list, including visits that the
                    // Items filter hides.
                    return await this.Push<MapReviewPageModel>(vm => vm.Items = AllItems);
                });

            // Count of technician-visible visits; NoItems, NoItemsRaw and the route lookup all
            // observe it.
            var countObservable = this.WhenAnyValue(x => x.AllItems)
              .Where(x => x != null)
              .Select(o => o.Count(x => StatusMobileUtils.VisivelProTecnico(x)));

            var isBusy = this.WhenAnyValue(x => x.IsBusy);

            countObservable
              .CombineLatest(isBusy, (count, busy) => count == 0 && !busy)
              .ToProperty(this, x => x.NoItems, out _NoItems);

            countObservable
              .Select(x => x == 0)
              .ToProperty(this, x => x.NoItemsRaw, out _NoItemsRaw);

            // CombineLatest emits only after both Date and the count have produced a value, then
            // on every change of either.
            this.WhenAnyValue(x => x.Date)
              .CombineLatest(countObservable, (date, count) =>
              {
                  try
                  {
                      return Tuple.Create(count, date);
                  }
                  catch
                  {
                      return Tuple.Create(0, DateTime.MinValue);
                  }
              })
              .Subscribe(async x =>
              {
                  // The route for the date is fetched only when at least one visible visit exists;
                  // with a count of zero the previous CurrentRoute is left unchanged.
                  if (x != null && x.Item1 > 0)
                  {
                      var user = AppData.CurrentUser;
                      CurrentGeneralInfoRoute = await Service.GetGeneralRouteFromDate(x.Item2, user.ID_PRESTADOR_TECNICO);
                      // A null general route yields a null CurrentRoute, which turns
                      // RouteProcessing off.
                      CurrentRoute = CurrentGeneralInfoRoute?.currentRoute;
                  }
              });

            // Keeps RouteProcessing derived from CurrentRoute's status; a null route counts as not
            // processing.
            this.WhenAnyValue(x => x.CurrentRoute).Subscribe(x =>
            {
                if (x != null)
                    RouteProcessing = x.status == "pending" || x.status == "processing";
                else
                    RouteProcessing = false;

            });

            // Each emission where RouteProcessing is true starts a new 15-second repeating timer;
            // the timer keeps running while its callback returns true.
            this.WhenAnyValue(x => x.RouteProcessing, x => x.Date).Subscribe(x =>
           {
               if (x.Item1)
               {
                   Device.StartTimer(new TimeSpan(0, 0, 15), () =>
                       {
                           Device.BeginInvokeOnMainThread(async () =>
                           {
                               if (CurrentRoute != null)
                               {
                                   // The captured date (Item2) is compared with the route's date
                                   // so that a route for a different day is not polled.
                                   if (CurrentRoute.date.Date == x.Item2 && RouteProcessing)
                                   {
                                       var currentRouteFromHttp = await Service.GetRouteByUUID(CurrentRoute.uuid);
                                       // On "error" the alert is shown and CurrentRoute is
                                       // cleared, which sets RouteProcessing to false. On
                                       // "finished" a one-shot timer runs RefreshCommand after one
                                       // second, returning false so it fires once, and
                                       // CurrentRoute is left as it was. Any other status replaces
                                       // CurrentRoute with the fetched route.
                                       if (currentRouteFromHttp.status == "error")
                                       {
                                           await Application.Current.MainPage.DisplayAlert("Erro", "Não foi possível gerar a rota. Verifique os pârametros e refaça a rota.", "Roteirizar novamente");
                                           CurrentRoute = null;
                                       }
                                       else if (currentRouteFromHttp.status == "finished")
                                       {
                                           Device.StartTimer(new TimeSpan(0, 0, 1), () =>
                                           {
                                               RefreshCommand.Execute(null);

                                               return false;
                                           });
                                       }
                                       else
                                           CurrentRoute = currentRouteFromHttp;
                                   }
                               }
                           });

                           // The return value is read when the callback finishes, before the
                           // main-thread work posted above has run, so a status change found by
                           // this poll is only seen on a later tick.
                           return RouteProcessing;
                       });
               }
           });

            // True when Date falls on or before the day returned by Utils.AddWorkdays(today, 1).
            var isInDateRepropSchedule = this.WhenAnyValue(x => x.Date).Select(x => x.Date <= DorvoLio.Utils.Utils.AddWorkdays(DateTime.Today.Date, 1));

            // The confirm-scheduling button shows only when visible visits exist, the page is not
            // busy (as folded into NoItems), and the date is within that range.
            this.WhenAnyValue(x => x.NoItems)
             .Select(x => !x)
             .CombineLatest(isInDateRepropSchedule,
              (i, date) => (i & date))
             .ToProperty(this, x => x.IsVisibleConfirmScheduling, out _IsVisibleConfirmScheduling);

            // If any visible, time-enabled visit already has a HORA_INICIO, the schedule is
            // treated as already saved: the label offers an update and the reschedule button is
            // shown.
            this.WhenAnyValue(x => x.AllItems)
              .Where(x => x != null)
              .Subscribe(list =>
                  {
                      var hasHoraInicioSalve = list.Where(visita => visita.IsHoraInicioEnabled && StatusMobileUtils.VisivelProTecnico(visita))
                                                   .Any(visita => !string.IsNullOrEmpty(visita.HORA_INICIO));
                      ScheduleLabel = hasHoraInicioSalve ? "Atualizar Ordenação" : "Salvar Ordenação";
                      VisibleReprogramar = ScheduleLabel == "Atualizar Ordenação";
                  });

            // Both schedule commands share one can-execute stream, so neither can run while IsBusy
            // is true.
            var canExefuteButton = this.WhenAnyValue(x => x.IsBusy).Select(x => !x);
            _ScheduleConfirmCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(async _ => await ScheduleConfirm(), canExefuteButton);
            _ReprogramarConfirmCommand = ReactiveCommand.CreateFromTask<Unit, Unit>(async _ => await ReprogramarConfirm(), canExefuteButton);

            // Checks every item in AllItems, including visits that the Items filter hides.
            this.WhenAnyValue(x => x.AllItems)
              .Where(x => x != null)
              .Select(x => x.Any(y => y.HasSyncErrors))
              .ToProperty(this, x => x.HasAnySyncError, out _HasAnySyncError);

            // Auto-opens the requested visit once the list is non-empty and an id is set. The flag
            // is set before the lookup, so if the id is not in the current list the visit is not
            // opened and later list changes will not retry until a new id request resets the flag.
            this.WhenAnyValue(x => x.AllItems, x => x.VisitaTakiID)
                .Where(x => x.Item1?.Count > 0 && !string.IsNullOrEmpty(x.Item2))
                .Select(x =>
                {
                    if (!OpenedVisitaTakiID)
                    {
                        OpenedVisitaTakiID = true;
                        return x.Item1.Where(z => z.ID_VISITA_TAKI == x.Item2).FirstOrDefault();
                    }

                    return null;
                })
                .Subscribe(async visita =>
                    {
                        if (visita != null) {
                            await OpenDetails(visita);
                        }
                    });
        }

        /// <summary>
        /// Starts as an empty list so the AllItems pipelines get a non-null first value.
        /// </summary>
        private IList<VisitaPrestador> _AllItems = new List<VisitaPrestador>();

        public IList<VisitaPrestador> AllItems
        {
            get => _AllItems;
            set => this.RaiseAndSetIfChanged(ref _AllItems, value);
        }

        private string _TelefoneBase;
        public string TelefoneBase
        {
            get => _TelefoneBase;
            set => this.RaiseAndSetIfChanged(ref _TelefoneBase, value);
        }

        private string _ScheduleLabel;
        public string ScheduleLabel
        {
            get => _ScheduleLabel;
            set => this.RaiseAndSetIfChanged(ref _ScheduleLabel, value);
        }

        private bool _VisibleReprogramar;
        public bool VisibleReprogramar
        {
            get => _VisibleReprogramar;
            set => this.RaiseAndSetIfChanged(ref _VisibleReprogramar, value);
        }

        private bool _IsUpdatingRepropramar;
        public bool IsUpdatingRepropramar
        {
            get => _IsUpdatingRepropramar;
            set => this.RaiseAndSetIfChanged(ref _IsUpdatingRepropramar, value);
        }

        private bool _IsUpdatingLayout = false;
        public bool IsUpdatingLayout
        {
            get => _IsUpdatingLayout;
            set => this.RaiseAndSetIfChanged(ref _IsUpdatingLayout, value);
        }

        private int _Minutes;
        public int Minutes
        {
            get => _Minutes;
            set => this.RaiseAndSetIfChanged(ref _Minutes, value);
        }

        /// <summary>
        /// Only the dictionary's keys are sent; the int values are not passed on. Being async void,
        /// callers cannot await it.
        /// </summary>
        internal async void UpdateSortOrder(Dictionary<VisitaPrestador, int> results)
        {
            await Service.UpdateOrder(results.Keys.AsEnumerable());
        }

        /// <summary>
        /// True only when a response came back and its MessageCode is 1.
        /// </summary>
        internal async Task<bool> UpdateScheduleConfirm(IEnumerable<VisitaPrestador> results)
        {
            var result = await Service.UpdateScheduleConfirm(results);

            return result != null && result.MessageCode == 1;
        }

        ObservableAsPropertyHelper<IEnumerable<Grouping<string, VisitaPrestador>>> _Items;
        public IEnumerable<Grouping<string, VisitaPrestador>> Items { get => _Items.Value; }

        ObservableAsPropertyHelper<bool> _IsToday;
        public bool IsToday { get => _IsToday.Value; }

        ObservableAsPropertyHelper<bool> _IsVisibleConfirmScheduling;
        public bool IsVisibleConfirmScheduling { get => _IsVisibleConfirmScheduling.Value; }

        private DateTime _Date;

        public DateTime Date
        {
            get { return _Date; }
            set { this.RaiseAndSetIfChanged(ref _Date, value); }
        }

        private bool _KeepThisOrder = true;

        public bool KeepThisOrder
        {
            get { return _KeepThisOrder; }
            set => this.RaiseAndSetIfChanged(ref _KeepThisOrder, value);
        }


        private ICommand _NextDayCommand;
        public ICommand NextDayCommand
        {
            get { return _NextDayCommand; }
            set { this.RaiseAndSetIfChanged(ref _NextDayCommand, value); }
        }

        private ICommand _PrevDayCommand;
        public ICommand PrevDayCommand
        {
            get { return _PrevDayCommand; }
            set { this.RaiseAndSetIfChanged(ref _PrevDayCommand, value); }
        }

        ICommand _RefreshCommand;

        public ICommand RefreshCommand
        {
            get { return _RefreshCommand; }
            set => this.RaiseAndSetIfChanged(ref _RefreshCommand, value);
        }

        ICommand _OpenMapCommand;

        public ICommand OpenMapCommand
        {
            get { return _OpenMapCommand; }
            set => this.RaiseAndSetIfChanged(ref _OpenMapCommand, value);
        }

        ICommand _ChangeOrderCommand;

        public ICommand ChangeOrderCommand
        {
            get { return _ChangeOrderCommand; }
            set => this.RaiseAndSetIfChanged(ref _ChangeOrderCommand, value);
        }

        ICommand _OpenDetailsCommand;

        public ICommand OpenDetailsCommand
        {
            get { return _OpenDetailsCommand; }
            set => this.RaiseAndSetIfChanged(ref _OpenDetailsCommand, value);
        }
        ICommand _OpenTutorialCommand;

        public ICommand OpenTutorialCommand
        {
            get { return _OpenTutorialCommand; }
            set => this.RaiseAndSetIfChanged(ref _OpenTutorialCommand, value);
        }

        ICommand _ScheduleConfirmCommand;

        public ICommand ScheduleConfirmCommand
        {
            get { return _ScheduleConfirmCommand; }
            set => this.RaiseAndSetIfChanged(ref _ScheduleConfirmCommand, value);
        }

        ICommand _ReprogramarConfirmCommand;

        public ICommand ReprogramarConfirmCommand
        {
            get { return _ReprogramarConfirmCommand; }
            set => this.RaiseAndSetIfChanged(ref _ReprogramarConfirmCommand, value);
        }

        FormattedString _LabelOpenMap;

        public FormattedString LabelOpenMap
        {
            get { return _LabelOpenMap; }
            set => this.RaiseAndSetIfChanged(ref _LabelOpenMap, value);
        }

        int _NewIssues;
        public int NewIssues
        {
            get
            {
                return _NewIssues;
            }
            set => this.RaiseAndSetIfChanged(ref _NewIssues, value);
        }

        bool _IssuesScheduleComplete;
        public bool IssuesScheduleComplete
        {
            get
            {
                return _IssuesScheduleComplete;
            }
            set => this.RaiseAndSetIfChanged(ref _IssuesScheduleComplete, value);
        }

        /// <summary>
        /// Among visible, time-enabled visits, splits those with and without a HORA_INICIO.
        /// Example: 5 such visits, 2 with a time, gives IssuesScheduleComplete true and NewIssues
        /// 3.
        /// </summary>
        public void GetNewIssues()
        {
            var visitas = AllItems
                    .ToList()
                    .Where(visita => visita.IsHoraInicioEnabled && StatusMobileUtils.VisivelProTecnico(visita));

            var hasSomeIssuesScheduleComplete = visitas.Where(visita => !string.IsNullOrEmpty(visita.HORA_INICIO)).Count();

            IssuesScheduleComplete = hasSomeIssuesScheduleComplete > 0;

            NewIssues = visitas.Count() - hasSomeIssuesScheduleComplete;
        }

        /// <summary>
        /// Shifts the start time of each visible DISTRIBUIDO visit by Minutes. Example: "08:30:00"
        /// with Minutes 45 gives "09:15:00"; "23:30:00" plus 45 gives 1.00:15:00, and the hh format
        /// keeps only the hours part, giving "00:15:00".
        /// </summary>
        public async void IncrementarHorarioInicio()
        {
            var itensEspecificar = AllItems
                ?.ToList()
                ?.Where(visita => visita.ID_STATUS_MOBILE == StatusMobile.DISTRIBUIDO && StatusMobileUtils.VisivelProTecnico(visita))
                               ?? new List<VisitaPrestador>();

            foreach (var item in itensEspecificar)
            {
                try
                {
                    item.HORA_INICIO = (TimeSpan.Parse(item.HORA_INICIO).Add(new TimeSpan(0, Minutes, 0))).ToString("hh\\:mm\\:ss");
                }
                catch
                {
                    // A time that fails to parse shows one alert for that item and leaves its
                    // HORA_INICIO unchanged; the loop goes on with the next item.
                    await ((IssuesPage)this.GetCurrentPage()).DisplayAlert("LORRERA", "Ocorreu um problema na hora de início", "Ok");
                }
            }
        }

        public async Task<Unit> ReprogramarConfirm()
        {
            await TimeEstimateInteraction.Handle(EstimateInteractionStep.ManualEntry);
            return Unit.Default;
        }

        public async Task<Unit> ScheduleConfirm()
        {
            // Every time-enabled visit must already have a HORA_INICIO; a null AllItems counts as
            // not ready, while a list with no time-enabled visits passes because All is true on an
            // empty sequence.
            var hasHoraInicioSalve = AllItems
                                       ?.ToList()
                                       ?.Where(visita => visita.IsHoraInicioEnabled)
                                       ?.All(x => !string.IsNullOrEmpty(x.HORA_INICIO))
                                   ?? false;

            if (!hasHoraInicioSalve)
            {
                await ScheduleConfirmInteraction.Handle("Confirme o horário de todos os chamados");
                return Unit.Default;
            }

            try
            {
                // The finally block resets IsBusy on every exit from this try, including the early
                // return after a failed interval check.
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsBusy = true;
                });

                var currentPage = (IssuesPage)this.GetCurrentPage();

                // Orders all visits by start time; those without one use 23:59:59 and go last. A
                // malformed time throws here and is handled by the outer catch.
                var orderResult = AllItems
                    .ToList()
                    .OrderBy(x => !string.IsNullOrEmpty(x.HORA_INICIO) ? TimeSpan.Parse(x.HORA_INICIO) : TimeSpan.Parse("23:59:59"))
                    .ToList();

                //Se algum dos horários forem conflitantes não seguir com a rota
                if (CheckIntersectionSchedule(orderResult.Where(x => !string.IsNullOrEmpty(x.HORA_INICIO)).Select(x => TimeSpan.Parse(x.HORA_INICIO))))
                {
                    await ScheduleConfirmInteraction.Handle("Horários não estão respeitando intervalo de 15 minutos.");
                    return Unit.Default;
                }

                // On a background task inside the loading modal, visits are renumbered from 1 in
                // time order, FL_ENCAIXE and the dirty flag are cleared, and each one is cached
                // one at a time.
                await ShowLoadingModal(async () =>
                {
                    await Task.Run(async () =>
                    {
                        int index = 1;

                        foreach (var item in orderResult)
                        {
                            item.NR_ORDEM_VISITA = index++;
                            item.FL_ENCAIXE = false;
                            item.IsDirtyHoraInicio = false;
                            await CacheManager.CacheChamado(item);
                        }
                    });
                });

                // Clears the dirty flag on the visits held by JSONServices as well as on the ones
                // just cached.
                foreach (var visita in JSONServices.Current.VisitasSubject.Value)
                {
                    visita.IsDirtyHoraInicio = false;
                }

                // RefreshCommand runs whatever the server result is, so the list reloads after
                // both success and failure.
                var result = await ShowLoadingModal<bool>(async () => await UpdateScheduleConfirm(orderResult));

                RefreshCommand.Execute(null);

                if (result)
                {
                    await ScheduleConfirmInteraction.Handle("Horário confirmado");
                    // Matches the label that the AllItems subscription sets once start times
                    // exist, and shows the reschedule button.
                    ScheduleLabel = "Atualizar Ordenação";
                    VisibleReprogramar = ScheduleLabel == "Atualizar Ordenação";
                    JSONServices.Current.RequestVisitasUpdate();
                }
                else
                {
                    await ScheduleConfirmInteraction.Handle("Erro ao tentar confirmar horário");
                }
            }
            catch
            {
                await ((IssuesPage)this.GetCurrentPage()).DisplayAlert("LORRERA", "Ocorreu um problema no agendamento", "Ok");
            }
            finally
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsBusy = false;
                });
            }
            return Unit.Default;
        }

        /// <summary>
        /// Expects times sorted ascending and returns true when any consecutive pair is less than
        /// 15 minutes apart. Example: 08:00 then 08:10 gives 08:15 &gt; 08:10, so true; 08:00 then
        /// 08:15 is exactly 15 minutes apart, so false. An empty or single-item sequence returns
        /// false.
        /// </summary>
        private static bool CheckIntersectionSchedule(IEnumerable<TimeSpan> times)
        {
            for (int i = 0; i < times.Count() - 1; i++)
            {
                var current = times.ElementAt(i).Add(new System.TimeSpan(0, 15, 0));
                var next = times.ElementAt(i + 1);
                if (current > next)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fetches the visits for the given date on a background task. The result is applied only
        /// if Date still equals that date, checked once after the fetch and again on the main
        /// thread after a 500 ms pause, so a response for a day the user has left is discarded.
        /// </summary>
        public async Task<Unit> Update(DateTime date)
        {
            Device.BeginInvokeOnMainThread(() => IsBusy = true);

            await Task.Run(async () =>
            {
                try
                {
                    JSONServices.Current.RequestVisitasUpdate();

                    var user = AppData.CurrentUser;

                    var result = await Service.ChamadosDisponiveis(user.ID_PRESTADOR, user.ID_PRESTADOR_TECNICO, date);

                    if (Date == date)
                    {
                        var prestador = user.PRESTADOR?.NR_CPF_CNPJ_CENTRALIZ;

                        Device.BeginInvokeOnMainThread(() => IsBusy = false);

                        await Task.Delay(500);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (Date != date)
                                return;
                            // A null result becomes an empty list; AppData.AllItems is given the
                            // same list.
                            AllItems = result?.ToList() ?? new List<VisitaPrestador>();
                            AppData.AllItems = AllItems;
                        });
                    }
                }
                catch
                {
                    Device.BeginInvokeOnMainThread(() => IsBusy = false);
                }
            }).ConfigureAwait(false);

            return Unit.Default;
        }

        /// <summary>
        /// Works out two same-address flags from AllItems, then, for the statuses listed in the
        /// switch, stores the visit and flag in AppData and opens the status-update modal. Any
        /// other status does nothing.
        /// </summary>
        private async Task<Unit> OpenDetails(VisitaPrestador visita)
        {
            return await Task.Run(() =>
            {
                var currentAllItems = AllItems;

                // Null when AllItems is null. Otherwise true when every visit with the same client
                // document, CEP, number, complement and coordinates is still DISTRIBUIDO; the
                // tapped visit itself counts when it is in the list.
                var hasSomeGroupTaskHere = currentAllItems?.Where(item => string.Equals(item.CHAMADO.CPFCNPJ, visita.CHAMADO.CPFCNPJ) &&
                                                                          string.Equals(item.ENDERECO_VISITA.CEP, visita.ENDERECO_VISITA.CEP) &&
                                                                          string.Equals(item.ENDERECO_VISITA.NUMERO, visita.ENDERECO_VISITA.NUMERO) &&
                                                                          string.Equals(item.ENDERECO_VISITA.COMPLEMENTO, visita.ENDERECO_VISITA.COMPLEMENTO) &&
                                                                          (item.ENDERECO_VISITA.NR_LATITUDE == visita.ENDERECO_VISITA.NR_LATITUDE) &&
                                                                          (item.ENDERECO_VISITA.NR_LONGITUDE == visita.ENDERECO_VISITA.NR_LONGITUDE))
                                                           ?.All(item => item.ID_STATUS_MOBILE == StatusMobile.DISTRIBUIDO);

                // True when at least one grouped-task visit with the same CEP, complement and
                // coordinates is no longer active; unlike the check above, the client document and
                // number are not compared.
                var hasSomeGroupTaskFinished = currentAllItems?.Count(item => string.Equals(item.ENDERECO_VISITA.CEP, visita.ENDERECO_VISITA.CEP) &&
                                                                                    string.Equals(item.ENDERECO_VISITA.COMPLEMENTO, visita.ENDERECO_VISITA.COMPLEMENTO) &&
                                                                                    (item.ENDERECO_VISITA.NR_LATITUDE == visita.ENDERECO_VISITA.NR_LATITUDE) &&
                                                                                    (item.ENDERECO_VISITA.NR_LONGITUDE == visita.ENDERECO_VISITA.NR_LONGITUDE) &&
                                                                                    item.IsGroupedTask && !StatusMobileUtils.IsChamadoAtivo(item)) >= 1;
                switch (visita.ID_STATUS_MOBILE)
                {
                    case StatusMobile.DISTRIBUIDO: //Distribuído ao técnico: daqui ele sai a caminho
                    case StatusMobile.ACEITO_TECNICO: //Aceito pelo Técnico
                    case StatusMobile.EM_ESPERA_NO_CLIENTE: //Técnico em espera no cliente
                    case StatusMobile.TECNICO_TRANSFERIU: //Técnico transferiu
                    case StatusMobile.REJEITADA_MOTIVO: //Visita Rejeitada com Motivos
                    case StatusMobile.REJEITOU_CHAMADO: //Serviço Rejeitado
                    case StatusMobile.AGUARDANDO_OS: //Aprovação OS
                    case StatusMobile.SERVICO_FINALIZADO: //Servico Realizado
                    case StatusMobile.A_CAMINHO: //A Caminho
                        AppData.VisitaEmEdicao = null;
                        AppData.VisitaEmEdicao = visita;
                        // False when all same-address visits are still DISTRIBUIDO; otherwise it
                        // equals hasSomeGroupTaskFinished. Example: one grouped visit at the
                        // address is finished and another is A_CAMINHO, so the first test fails
                        // and the result is true.
                        AppData.HasGroupedTaskDone = (hasSomeGroupTaskHere.HasValue && hasSomeGroupTaskHere.Value) ? false : (hasSomeGroupTaskFinished ? true : false);

                        // The modal is pushed from the main thread because this code runs inside
                        // Task.Run.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            IsBusy = true;
                            await ShowLoadingModal(async () =>
                                {
                                    await PushModal<UpdateStatusModelPageModelNavigator>();
                                });
                            IsBusy = false;
                        });
                        break;

                    default:
                        break;
                }

                return Unit.Default;
            });
        }

        private bool _CanRefresh;

        public bool CanRefresh
        {
            get { return _CanRefresh; }
            set => this.RaiseAndSetIfChanged(ref _CanRefresh, value);
        }

        /// <summary>
        /// Fire-and-forget wrapper around Update; callers cannot await it.
        /// </summary>
        public async void UpdateByEvent(DateTime date)
        {
            await Update(date);
        }

        ObservableAsPropertyHelper<bool> _HasAnySyncError;

        public bool HasAnySyncError { get => _HasAnySyncError.Value; }

        private GeneralInfoRoute _currentGeneralInfoRoute;

        /// <summary>
        /// General route data returned for the date; it holds the CurrentRoute that is used for
        /// polling.
        /// </summary>
        public GeneralInfoRoute CurrentGeneralInfoRoute
        {
            get => _currentGeneralInfoRoute;
            set => this.RaiseAndSetIfChanged(ref _currentGeneralInfoRoute, value);
        }

        private CurrentRoute _currentRoute;
        /// <summary>
        /// Route whose status drives RouteProcessing; the poller replaces or clears it.
        /// </summary>
        public CurrentRoute CurrentRoute
        {
            get => _currentRoute;
            set => this.RaiseAndSetIfChanged(ref _currentRoute, value);
        }
    }
}
