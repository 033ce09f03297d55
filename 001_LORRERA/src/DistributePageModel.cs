/*
 * Presents the visits waiting to be distributed on one selected day, grouped by period, and keeps
 * the page title and tab badges in step with them. Changing Date empties AllItems, filters the
 * cached visits from JSONServices down to that day, and after a half-second throttle asks the
 * service to reload. AllItems feeds both the grouped Items list and a Counter that drives NoItems,
 * the title and the badges. Accept and Reject check connectivity and then open a modal whose
 * UpdateCommand calls Update again. Selecting the distribute tab first resumes or stops the shared
 * stopwatch from the in-progress call's status, then reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI.XamForms;
using Xamarin.Forms;
using System.Reactive;
using ReactiveUI;
using System.Reactive.Linq;
using Xamarin.Forms.Maps;
using LORRERA.Services;
using LORRERA.API;
using LORRERA.Services.Responses;
using Map = Xamarin.Forms.Maps.Map;
using System.Diagnostics.CodeAnalysis;
using System.Reactive.Threading.Tasks;
using System.Reactive.Subjects;
using LORRERA.Models;
using System.Reactive.Disposables;
using FFImageLoading;
using static LORRERA.Settings;
using Diacritics.Extensions;
using LORRERA.Custom_Elements.StopWatchControl;

namespace LORRERA {
    /// <summary>
    /// Implements ITimeAwareModel, whose UpdateByEvent hook at the bottom forwards to Update.
    /// </summary>
    public class DistributePageModel : LORRERAPageModel, ITimeAwareModel {
        DateTime _Date;

        public DateTime Date {
            get { return _Date; }
            set { this.RaiseAndSetIfChanged(ref _Date, value); }
        }

        ICommand _NextDayCommand;
        public ICommand NextDayCommand {
            get { return _NextDayCommand; }
            set { this.RaiseAndSetIfChanged(ref _NextDayCommand, value); }
        }

        ICommand _PreviousDayCommand;
        public ICommand PreviousDayCommand {
            get { return _PreviousDayCommand; }
            set { this.RaiseAndSetIfChanged(ref _PreviousDayCommand, value); }
        }

        ICommand _ToggleVisibilityCommand;
        public ICommand ToggleVisibilityCommand {
            get { return _ToggleVisibilityCommand; }
            set { this.RaiseAndSetIfChanged(ref _ToggleVisibilityCommand, value); }
        }

        /// <summary>
        /// Filled only by the AllItems pipeline in the constructor, so it is read-only from
        /// outside.
        /// </summary>
        ObservableAsPropertyHelper<IEnumerable<Grouping<string, VisitaPrestador>>> _Items;
        public IEnumerable<Grouping<string, VisitaPrestador>> Items => _Items.Value;

        IList<VisitaPrestador> _AllItems;
        public IList<VisitaPrestador> AllItems {
            get { return _AllItems; }
            set { this.RaiseAndSetIfChanged(ref _AllItems, value); }
        }

        ICommand _AcceptCommand;
        public ICommand AcceptCommand {
            get { return _AcceptCommand; }
            set { this.RaiseAndSetIfChanged(ref _AcceptCommand, value); }
        }

        ICommand _RejectCommand;
        public ICommand RejectCommand {
            get { return _RejectCommand; }
            set { this.RaiseAndSetIfChanged(ref _RejectCommand, value); }
        }

        ICommand _RefreshCommand;
        public ICommand RefreshCommand {
            get { return _RefreshCommand; }
            set { this.RaiseAndSetIfChanged(ref _RefreshCommand, value); }
        }

        ObservableAsPropertyHelper<bool> _NoItems;
        public bool NoItems => _NoItems.Value;

        // O objetivo dessa variavel eh informar ao usuario quando os dados que ele esta vendo na tela
        // nao estao mais atualizados pois foram distribuidos ou cancelados enquanto ele vizualizava uma
        // tela com os dados antigos. 
        private readonly Interaction<string, Unit> _StaleDataInteraction = new Interaction<string, Unit>(null);
        public Interaction<string, Unit> StaleDataInteraction {
            get { return _StaleDataInteraction; }
        }
        /// <summary>
        /// Subscriptions are wired in order. The throttled reload and the clearing of AllItems must
        /// exist before the AllItems pipelines, and those pipelines must exist before the date
        /// filter refills AllItems.
        /// </summary>
        public DistributePageModel() {
            AppData.DistributionDateObservable
                .Where(d => d != null && d.HasValue)
                .Subscribe(date => {
                    // Update is called directly here. If the new day differs from the current
                    // Date, the throttled subscription below also fires another Update about half
                    // a second later.
                    Date = date.Value.Date;
                    Update(Date);
                });

            AppData
                .WhenAnyValue(a => a.CurrentTab)
                .Where(tab => tab == AvailableTab.Distribuir)
                .Subscribe(OnDistributeTabSelected);

            PageTitle = "Chamados a distribuir";
            HasMenuButton = true;
            TabBarVisible = true;
            PageTitleVisible = true;
            QuickBarVisible = true;

            Date = DateTime.Today;

            // This is enabled only while Date is after today, so the user can never step back past
            // today.
            PreviousDayCommand = ReactiveCommand
                .Create(() => {
                    Date = Date.AddDays(-1);
                    return Date;
                },
                this.WhenAnyValue(x => x.Date).Select(x => x > DateTime.Today));

            // This is enabled only while Date is before today plus four days, so the furthest
            // reachable day is four days ahead.
            NextDayCommand = ReactiveCommand
                .Create(() => {
                    Date = Date.AddDays(1);
                    return Date;
                },
                this.WhenAnyValue(x => x.Date).Select(x => x < DateTime.Today.AddDays(4)));


            ToggleVisibilityCommand = new Command(obj => {

            });

            AcceptCommand = ReactiveCommand
                .CreateFromTask<VisitaPrestador, Unit>(Accept);

            RejectCommand = ReactiveCommand.CreateFromTask<VisitaPrestador, Unit>(Reject);

            // WhenAnyValue emits the current value on subscribe, so one Update for today runs half
            // a second after construction. Three quick next-day taps produce one Update, for the
            // last date.
            this.WhenAnyValue(x => x.Date)
                .Throttle(TimeSpan.FromSeconds(.5))
                .Subscribe(Update);

            // Emptying the list right away keeps the previous day's visits from showing under the
            // new date. The date filter further down refills it from the cached visits.
            this.WhenAnyValue(x => x.Date)
                .Subscribe(date => {
                    // Update UI synchronously
                    AllItems = new List<VisitaPrestador>();
                });

            // The index in this list sets both group order and sort order. A description not
            // listed, including null, gets IndexOf -1, so such visits sort first and share one
            // group.
            var ordem = new List<string> { "MANHÃ", "COMERCIAL", "TARDE", "NOITE" };

            // Each visit gets the page's Accept and Reject commands assigned in place. Only
            // A_DISTRIBUIR and EM_NEGOCIACAO visits are kept. The group title is the first visit's
            // period description, or "DESCONHECIDO" when that is null. With the Emergencial flag
            // on, the sort key becomes a string: emergency visit 7 becomes "0_7" and normal visit
            // 3 becomes "1_3", so emergency visits come first.
            this.WhenAnyValue(x => x.AllItems)
                .Where(x => x != null)
                .Select(o =>
                        o.OrderBy(x => ordem.IndexOf(x.VISITA_PERIODO.DESCRICAO))
                        .Select(x => {
                            x.AcceptCommand = AcceptCommand;
                            x.RejectCommand = RejectCommand;
                            return x;
                        })
                        .Where(x => x.ID_STATUS_MOBILE == LORRERA.API.StatusMobile.A_DISTRIBUIR || x.ID_STATUS_MOBILE == LORRERA.API.StatusMobile.EM_NEGOCIACAO)
                            .GroupBy(x => ordem.IndexOf(x.VISITA_PERIODO.DESCRICAO))
                            .Select(p => new Grouping<string, VisitaPrestador>(p.FirstOrDefault().VISITA_PERIODO.DESCRICAO ?? "DESCONHECIDO",
                                                                                p.OrderBy(x => FeatureFlags.Current.Emergencial
                                                                                    ? (x.TIPO_VISITA.FL_EMERGENCIAL == 1 ? "0_" + x.ID_VISITA_TAKI : "1_" + x.ID_VISITA_TAKI)
                                                                                    : x.ID_VISITA_TAKI)))
                        )
                        .ToProperty(this, x => x.Items, out _Items);

            // A null list yields default(Counter), which is all zeros. Total also counts
            // NEGOCIACAO_ACEITA visits, which the Items filter above does not keep.
            var count = this.WhenAnyValue(x => x.AllItems)
                      .Select(x => {

                          if (x == null) return default(Counter);

                          return new Counter {
                              Total = x.Count(y => y.ID_STATUS_MOBILE == LORRERA.API.StatusMobile.A_DISTRIBUIR || y.ID_STATUS_MOBILE == LORRERA.API.StatusMobile.NEGOCIACAO_ACEITA || y.ID_STATUS_MOBILE == LORRERA.API.StatusMobile.EM_NEGOCIACAO),
                              ADistribuir = x.Count(y => y.ID_STATUS_MOBILE == LORRERA.API.StatusMobile.A_DISTRIBUIR),
                              EmergenciaisNaoDistribuidos =
                                FeatureFlags.Current.Emergencial
                                ? x.Count(y => y.TIPO_VISITA.FL_EMERGENCIAL == 1 && y.ID_STATUS_MOBILE == LORRERA.API.StatusMobile.A_DISTRIBUIR)
                                : 0
                          };
                      });

            // The empty state shows only when nothing is counted and no load is running, so it
            // does not flash during a refresh.
            this.WhenAnyValue(x => x.IsBusy)
                .CombineLatest(count, (busy, count) => count.Total == 0 && !busy)
                .ToProperty(this, x => x.NoItems, out _NoItems);

            // Title and badge text come from the A_DISTRIBUIR count. The badge text is " " for 0,
            // " 1 " for 1, and "  5  " for 5. Badges are written only when Date is today, so
            // browsing other days leaves them alone.
            count
                .Subscribe(count => {
                    // Update UI synchronously
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                        string space = " ";
                        if (count.ADistribuir == 0) {
                            PageTitle = "Nada a distribuir";
                            space = " ";
                        } else if (count.ADistribuir == 1) {
                            PageTitle = "1 a distribuir";
                            space = " 1 ";
                        } else {
                            PageTitle = $"{count.ADistribuir} a distribuir";
                            space = "  " + count.ADistribuir.ToString() + "  ";
                        }

                        if (Date == DateTime.Today) {
                            if (FeatureFlags.Current.Emergencial) {

                                // clear badge
                                if (count.EmergenciaisNaoDistribuidos == 0) {
                                    AppData.EmergencialBadge = null;
                                }

                                // When emergency visits are pending, the emergency badge carries
                                // the number and the distribute-tab badge drops back to a blank "
                                // ".
                                if (count.EmergenciaisNaoDistribuidos > 0) {
                                    space = " ";
                                    if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS) {
                                        AppData.EmergencialBadge = $"{count.EmergenciaisNaoDistribuidos}";

                                    } else {
                                        AppData.EmergencialBadge = $" {count.EmergenciaisNaoDistribuidos} ";
                                    }
                                }
                            }

                            // iOS badge using count of char
                            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS) {
                                // Trimming turns " " into an empty string and "  5  " into "5".
                                space = space.Trim();
                            }
                            AppData.Tab2Badge = space;
                        }

                    });

                });

            // This is disabled while IsBusy is true, so a manual refresh cannot start over a
            // running load.
            RefreshCommand = ReactiveCommand
                .Create(
                    () => {
                        Update(Date);
                    },
                    this.WhenAnyValue(x => x.IsBusy).Select(x => !x)
                );

            var date = this.WhenAnyValue(x => x.Date);
            var visitas = JSONServices.Current.Visitas.Where(x => x != null);

            // Filter list by date.
            date.CombineLatest(visitas, (date, v) => v.Where(visita => visita.Date.Date == date))
                .Subscribe(items => {
                    AllItems = items.ToList();
                });

            // Both this subscription and Update write IsBusy, so it reflects whichever of them
            // changed it last.
            JSONServices.Current.IsUpdatingVisitasObservable
                .Subscribe(x => {
                    IsBusy = x;
                });
        }

        private async Task<bool> isStaleData(VisitaPrestador visita) {
            return false;
        }

        /// <summary>
        /// The proxied-server check comes before the connection check. Each shows its message
        /// through OfflineInteraction and ends the command without opening anything. A parameter
        /// that is not a VisitaPrestador is ignored.
        /// </summary>
        async Task<Unit> Accept(object obj) {
            if (Service.IsProxiedServerOffline) {
                await OfflineInteraction.Handle(ServerOfflineMessage);
                return Unit.Default;
            }

            if (Service.CurrentConnectionState == ConnectionState.Offline) {
                await OfflineInteraction.Handle(DefaultOfflineMessage);
                return Unit.Default;
            }

            var visita = obj as VisitaPrestador;
            if (visita == null) {
                return Unit.Default;
            }

            await PushModal<SimpleAcceptAndDistributePageModel>(vm => {
                vm.Visita = visita;
                vm.Date = Date;
                // The callback reads the Date property when it runs, so it reloads whatever day is
                // selected at that moment.
                vm.UpdateCommand = new Command(() => {
                    Update(Date);
                });
                vm.GoBackCommand = GoBackModalCommand;
            });
            return Unit.Default;
        }

        /// <summary>
        /// Uses the same offline guards as Accept. Here the reject modal is pushed inside
        /// ShowLoadingModal and receives no date.
        /// </summary>
        async Task<Unit> Reject(object obj) {
            if (Service.IsProxiedServerOffline) {
                await OfflineInteraction.Handle(ServerOfflineMessage);
                return Unit.Default;
            }

            if (Service.CurrentConnectionState == ConnectionState.Offline) {
                await OfflineInteraction.Handle(DefaultOfflineMessage);
                return Unit.Default;
            }

            var visita = obj as VisitaPrestador;
            if (visita == null) {
                return Unit.Default;
            }
            if (await isStaleData(visita)) {
                return Unit.Default;
            }

            await ShowLoadingModal(async () => {
                await PushModal<SimpleRejectPageModel>(vm => {
                    vm.Visita = visita;
                    vm.UpdateCommand = new Command(() => {
                        Update(Date);
                    });
                    vm.GoBackCommand = GoBackModalCommand;
                });
            });
            return Unit.Default;
        }

        /// <summary>
        /// The date argument is not read: a full visit update is requested, and per-day filtering
        /// happens in the constructor's date filter. When offline, it returns without touching
        /// IsBusy.
        /// </summary>
        public async void Update(DateTime date) {
            if (Service.CurrentConnectionState == ConnectionState.Offline) {
                return;
            }

            // Update UI synchronously
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => { IsBusy = true; });

            try {

                // Run the update task on a background thread
                await Task.Run(JSONServices.Current.RequestVisitasUpdate).ConfigureAwait(false);

                // This is reached only when the request completed without throwing.
                AppData.NotificationOpened.FunctionalyLoaded(typeof(DistributePage));

            } finally {

                // Update UI synchronously
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => { IsBusy = false; });
            }

        }

        /// <summary>
        /// If the call in progress is waiting at the client and the stopwatch is stopped, it
        /// resumes from the cached start. Otherwise, if the status is neither waiting nor
        /// A_CAMINHO, a running stopwatch is stopped. Missing stats make the ?. chain null, so null
        /// != status holds and a running stopwatch is stopped.
        /// </summary>
        void OnDistributeTabSelected(AvailableTab tab) {

            var stopWatch = Xamvvm.XamvvmIoC.Resolve<IStopWatch>();

            if (AppData.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE == LORRERA.API.StatusMobile.EM_ESPERA_NO_CLIENTE && !stopWatch.IsRunning()) {
                VisitaTempoEspera _cacheDataInicioTempEspera = CacheManager.GetCacheDataInicioTempEspera();
                if (_cacheDataInicioTempEspera != null) {
                    // Pega os ticks para poder reconstruir o contador.
                    long milliseconds = _cacheDataInicioTempEspera.DataInicioTempEspera == default(DateTime) ? DateTime.Now.Ticks : _cacheDataInicioTempEspera.DataInicioTempEspera.Ticks;
                    stopWatch.Resume(milliseconds);
                }
            } else if (AppData.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE != LORRERA.API.StatusMobile.EM_ESPERA_NO_CLIENTE && AppData.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE != LORRERA.API.StatusMobile.A_CAMINHO && stopWatch.IsRunning()) {
                stopWatch.Stop();
            }

            Update(Date);
        }

        public void UpdateByEvent(DateTime date) {
            Update(date);
        }

        /// <summary>
        /// Counts derived from AllItems. The default value, with all fields zero, stands for an
        /// absent list.
        /// </summary>
        struct Counter {
            public int Total;
            public int ADistribuir;
            public int EmergenciaisNaoDistribuidos;
        }
    }
}
