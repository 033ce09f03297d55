/*
 * View model that lists technicians with their number of visits for a chosen date, from today up
 * to four days ahead. Refreshing asks JSONServices to update visits, and its updating state feeds
 * IsBusy. When IsBusy turns false, the list is rebuilt from AppData.CurrentStats. A second
 * pipeline also rebuilds the list whenever the stats' Tecnicos or Date changes. Both paths use
 * RefazendoLista, which writes each technician's NumberOfVisits from per-technician,
 * per-day-offset counts, and then sort by name. Date changes also run UpdateTimer, which resumes
 * or stops the shared stopwatch based on the status of the call in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.XamForms;
using Rg.Plugins.Popup.Pages;
using SkiaSharp;
using DorvoLio.Utils;
using LORRERA.API;
using LORRERA.Custom_Elements.StopWatchControl;
using LORRERA.Models;
using LORRERA.Services;
using LORRERA.Services.Responses;
using Xamarin.CommunityToolkit.Extensions;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamvvm;

namespace LORRERA
{
    public class PeoplePageModel : LORRERAPageModel, ITimeAwareModel
    {
        /// <summary>
        /// Forwards a date with force set, but UpdateListaTecnicos uses neither argument; it only
        /// starts a visits update.
        /// </summary>
        public void UpdateByEvent(DateTime date)
        {
            UpdateListaTecnicos(date, true);
        }

        #region Propeties

        /// <summary>
        /// Gets or sets the current Date.
        /// </summary>
        DateTime _Date = DateTime.Today;

        /// <summary>
        /// Gets or sets the current Date (in DateTime format).
        /// </summary>
        public DateTime Date
        {
            get { return _Date; }
            set { this.RaiseAndSetIfChanged(ref _Date, value); }
        }

        private ICommand _NextDayCommand;
        public ICommand NextDayCommand
        {
            get => _NextDayCommand;
            set => this.RaiseAndSetIfChanged(ref _NextDayCommand, value);
        }

        private ICommand _PreviousDayCommand;
        public ICommand PreviousDayCommand
        {
            get => _PreviousDayCommand;
            set => this.RaiseAndSetIfChanged(ref _PreviousDayCommand, value);
        }

        private ICommand _OpenPersonDetailsCommand;

        public ICommand OpenPersonDetailsCommand
        {
            get => _OpenPersonDetailsCommand;
            set => this.RaiseAndSetIfChanged(ref _OpenPersonDetailsCommand, value);
        }

        public ICommand RefreshCommand
        {
            get => _RefreshCommand;
            set => this.RaiseAndSetIfChanged(ref _RefreshCommand, value);
        }

        private IList<PrestadorTecnico> _ListaTecnicos;
        public IList<PrestadorTecnico> ListaTecnicos
        {
            get => _ListaTecnicos;
            set => this.RaiseAndSetIfChanged(ref _ListaTecnicos, value);
        }

        private ICommand _RefreshCommand;

        #endregion

        public PeoplePageModel()
        {
            // Starts a visits update each time the Tecnicos tab becomes the current tab; changes
            // to other tabs are filtered out.
            AppData.WhenAnyValue(a => a.CurrentTab)
                   .Where(tab => tab == AvailableTab.Tecnicos)
                   .Subscribe(tab => UpdateListaTecnicos(Date, false));

            PageTitle = "Técnicos";
            HasMenuButton = true;
            HasBackButton = false;
            QuickBarVisible = true;
            TabBarVisible = true;
            PageTitleVisible = true;

            Date = DateTime.Today;

            // Together these keep Date between today and today plus four days: Previous is enabled
            // only after today, and Next only before today+4. At today+4, only Previous works.
            PreviousDayCommand = ReactiveCommand.Create(() => Date = Date.AddDays(-1),
                                                        this.WhenAnyValue(x => x.Date).Select(x => x > DateTime.Today));
            NextDayCommand = ReactiveCommand.Create(() => Date = Date.AddDays(1),
                                                    this.WhenAnyValue(x => x.Date).Select(x => x < DateTime.Today.AddDays(4)));

            // Only the last date in a burst of changes within 0.25 s reaches UpdateTimer, so quick
            // taps on the day buttons trigger one timer check and one update.
            this.WhenAnyValue(x => x.Date)
            .Throttle(TimeSpan.FromSeconds(0.25))
            .Subscribe(UpdateTimer);

            this.WhenAnyValue(x => x.ListaTecnicos)
                .Select(list => list == null ? 0 : list.Count)
                .Subscribe(count => PageTitle = $"Técnicos ({count})");

            // Refresh is disabled while a visits update is running.
            RefreshCommand = ReactiveCommand.Create(() => UpdateListaTecnicos(Date, false), this.WhenAnyValue(x => x.IsBusy).Select(x => !x));

            OpenPersonDetailsCommand = ReactiveCommand.CreateFromTask<PrestadorTecnico, Unit>(OpenPersonDetails);

            UpdateListaTecnicos(DateTime.Today);

            // IsBusy mirrors the service's updating flag on the main thread, which starts the
            // rebuild below when an update ends.
            JSONServices.Current.IsUpdatingVisitasObservable.ObserveOn(RxApp.MainThreadScheduler).Subscribe(x => IsBusy = x);

            this.WhenAnyValue(x => x.IsBusy)
                .SubscribeOn(RxApp.MainThreadScheduler)
                .Subscribe(async busy =>
                {
                    if (!busy)
                    {
                        var currentStats = AppData.CurrentStats;

                        var refazendoLista = new List<PrestadorTecnico>(await RefazendoLista(currentStats.Tecnicos, Date, currentStats));
                        // The list is copied before sorting because RefazendoLista returns the
                        // stats' own list. Sorting is by technician name, ordinal and
                        // case-insensitive.
                        refazendoLista.Sort((PrestadorTecnico x, PrestadorTecnico y) => string.Compare(x.NM_PRESTADOR_TECNICO, y.NM_PRESTADOR_TECNICO, StringComparison.OrdinalIgnoreCase));
                        ListaTecnicos = refazendoLista;
                    }
                });

            var stats = AppData.CurrentStats;

            // Emits once both Tecnicos and Date have produced a value, and again on any later
            // change to either, rebuilding the counts for the current day offset.
            Observable.CombineLatest(
                stats.WhenAnyValue(x => x.Tecnicos),
                this.WhenAnyValue(x => x.Date),
                async (tecnicos, date) => await RefazendoLista(tecnicos, date, stats)
            )
            .Select(async list =>
            {
                var sortedList = new List<PrestadorTecnico>(await list);
                sortedList.Sort((PrestadorTecnico x, PrestadorTecnico y) => string.Compare(x.NM_PRESTADOR_TECNICO, y.NM_PRESTADOR_TECNICO, StringComparison.OrdinalIgnoreCase));
                return sortedList;
            })
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(async list =>
            {
                ListaTecnicos = await list;
            });

        }

        /// <summary>
        /// Waits 500 ms, then runs the visits update request on the thread pool. Because it is
        /// async void, callers continue without waiting for it.
        /// </summary>
        private async void UpdateListaTecnicos(DateTime date, bool force = false)
        {
            await Task.Delay(500);
            await Task.Run(JSONServices.Current.RequestVisitasUpdate).ConfigureAwait(false); ;
        }

        private static async ValueTask<IList<PrestadorTecnico>> RefazendoLista(IList<PrestadorTecnico> tecnicos, DateTime date, Stats stats)
        {
            // Only whole days count. For example, a Date of today+2 gives 2, which is the inner
            // key looked up in ChamadosAtivosPorTecnico.
            var days = (date - DateTime.Today).Days;

            if(tecnicos != null)
            {
                await Task.Delay(500);
                await Task.Run(() =>
                {
                    foreach (var tecnico in tecnicos)
                    {
                        // Reset first, so a technician with no entry for this day shows 0 and not
                        // a count left from an earlier date.
                        tecnico.NumberOfVisits = 0;

                        if (stats.ChamadosAtivosPorTecnico.ContainsKey(tecnico.ID_PRESTADOR_TECNICO))
                        {
                            var qtdeVisitaByDate = stats.ChamadosAtivosPorTecnico[tecnico.ID_PRESTADOR_TECNICO];

                            if (qtdeVisitaByDate.ContainsKey(days))
                            {
                                tecnico.NumberOfVisits = qtdeVisitaByDate[days];
                            }
                        }
                    }
                }).ConfigureAwait(false);
            }
            else
            {
                // A null technician list becomes an empty list, so callers can always copy and
                // sort the result.
                return new List<PrestadorTecnico>();
            }
         
            // Returns the same list it was given, with NumberOfVisits changed on each element, not
            // a new copy.
            return tecnicos;
        }

        private async Task<Unit> OpenPersonDetails(PrestadorTecnico tecnico)
        {
            // A null selection does nothing. Otherwise the details page is pushed inside the
            // loading modal, given the chosen technician and the date being viewed.
            if (tecnico != null)
                await ShowLoadingModal(() => Task.Run(async () => await Push<PersonDetailsPageModel>(vm =>
                {
                    vm.Tecnico = tecnico;
                    vm.Date = Date;
                })));

            return Unit.Default;
        }

        private void UpdateTimer(DateTime x)
        {
            IStopWatch swtimer = XamvvmIoC.Resolve<IStopWatch>();

            // Resumes the stopwatch only when the call in progress is waiting at the client and
            // the stopwatch is stopped. It starts from the cached start time, or from now if the
            // cached time is the default DateTime. If no cache entry exists, it stays stopped.
            if (AppData.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE == StatusMobile.EM_ESPERA_NO_CLIENTE && !swtimer.IsRunning())
            {
                var tempoEsperaCache = CacheManager.GetCacheDataInicioTempEspera();

                if (tempoEsperaCache != null)
                {
                    var ticks = tempoEsperaCache.DataInicioTempEspera != default(DateTime) ? tempoEsperaCache.DataInicioTempEspera.Ticks : DateTime.Now.Ticks;

                    swtimer.Resume(ticks);
                }
            }
            else if (AppData.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE != StatusMobile.EM_ESPERA_NO_CLIENTE
                && AppData.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE != StatusMobile.A_CAMINHO
                && swtimer.IsRunning())
            {
                swtimer.Stop();
            }

            // Each date change that passes the throttle also starts a visits update.
            UpdateListaTecnicos(x);
        }

    }
}
