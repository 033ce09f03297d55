/*
 * Drives the home screen. It mirrors the shared statistics object AppData.CurrentStats into
 * bindable properties, keeps a waiting-time stopwatch in step with the in-progress visit's mobile
 * status, and asks the JSON service for visit refreshes. The constructor wires every subscription.
 * Entering the Home tab, a date event and UpdateCommand each call Update, which queues a request
 * only when online. IsBusy follows the service's updating stream. Two commands open the
 * in-progress visit in a modal or open the distribution page for a day offset.
 */
using System.Collections.Generic;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Concurrency;
using System;
using System.Globalization;
using System.Windows.Input;
using LORRERA.Services;
using LORRERA.API;
using LORRERA.Services.Responses;
using Xamarin.Forms;
using LORRERA.Models;
using System.Threading.Tasks;
using Xamvvm;
using LORRERA.Custom_Elements.StopWatchControl;
using System.Linq;

namespace LORRERA
{
    public class StartPageModel :
            LORRERAPageModel,
            IBasePageModel
    {
        /// <summary>
        /// Five counts indexed by slot 0 to 4, rebuilt from CurrentStats.ChamadosADistribuir by the
        /// subscription near the end of the constructor.
        /// </summary>
        IList<int> _ChamadosADistribuir;
        int _ChamadosAtivos;
        string _ProximoChamadoLabel;
        bool _HasAtendimentoEmAndamento;

        /// <summary>
        /// Fed by canOpenWork, so it is true while CurrentStats has a ChamadoEmAndamento.
        /// </summary>
        ObservableAsPropertyHelper<bool> _IsUserWorking;
        ICommand _UpdateCommand;
        ICommand _OpenWorkCommand;
        ICommand _DistributeCommand;

        bool _ShouldDisplaySurveyNotification;

        public IList<int> ChamadosADistribuir
        {
            get => _ChamadosADistribuir;
            set => this.RaiseAndSetIfChanged(ref _ChamadosADistribuir, value);
        }
       
        public int ChamadosAtivos
        {
            get => _ChamadosAtivos;
            private set => this.RaiseAndSetIfChanged(ref _ChamadosAtivos, value);
        }

        public string ProximoChamadoLabel
        {
            get => _ProximoChamadoLabel;
            private set => this.RaiseAndSetIfChanged(ref _ProximoChamadoLabel, value);
        }

        public bool HasAtendimentoEmAndamento
        {
            get => _HasAtendimentoEmAndamento;
            private set => this.RaiseAndSetIfChanged(ref _HasAtendimentoEmAndamento, value);
        }

        public bool IsUserWorking => _IsUserWorking.Value;

        public ICommand UpdateCommand
        {
            get => _UpdateCommand;
            set => this.RaiseAndSetIfChanged(ref _UpdateCommand, value);
        }

        public ICommand OpenWorkCommand
        {
            get => _OpenWorkCommand;
            set => this.RaiseAndSetIfChanged(ref _OpenWorkCommand, value);
        }

        public ICommand DistributeCommand
        {
            get => _DistributeCommand;
            set => this.RaiseAndSetIfChanged(ref _DistributeCommand, value);
        }

        /// <summary>
        /// Copies the in-progress visit into AppData.VisitaEmEdicao and pushes the status-update
        /// modal behind the loading modal. It returns at once when no visit is in progress.
        /// </summary>
        public async Task OpenWork()
        {
            if (AppData.CurrentStats.ChamadoEmAndamento == null)
                return;
            AppData.VisitaEmEdicao = null;
            AppData.VisitaEmEdicao = AppData.CurrentStats.ChamadoEmAndamento;
            await ShowLoadingModal(async () => {
                await PushModal<UpdateStatusModelPageModelNavigator>();
            });
        }

        /// <summary>
        /// The command parameter is a day number as a string, where "1" means today. For example,
        /// "3" opens the page at Today.AddDays(2). int.Parse throws when the parameter is not a
        /// numeric string.
        /// </summary>
        public void Distribute(object obj)
        {
			var x = int.Parse(obj as string);
			AppData.OpenDistributePageAtDate(DateTime.Today.AddDays(x - 1));
        }

        public bool ShouldDisplaySurveyNotification
        {
            get => _ShouldDisplaySurveyNotification;
            private set => this.RaiseAndSetIfChanged(ref _ShouldDisplaySurveyNotification, value);
        }

        public StartPageModel()
        {
            // StartWith(true) keeps the page busy from construction until the service stream
            // reports its first value.
            JSONServices.Current.IsUpdatingVisitasObservable
                .SubscribeOn(RxApp.MainThreadScheduler)
                .StartWith(true)
                .Subscribe(x =>
                {
                    IsBusy = x;
                });

            // On every switch to the Home tab, the stopwatch is resumed or stopped to match the
            // in-progress visit, and then a refresh is requested.
            AppData.WhenAnyValue(a => a.CurrentTab)
                .Where(tab => tab == AvailableTab.Home)
                .ObserveOn(RxApp.MainThreadScheduler)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async tab => {

                    var cacheDataInicioTempEspera = CacheManager.GetCacheDataInicioTempEspera();
                    
                    var existeChamadoSimultaneo = AppData.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE == StatusMobile.EM_ESPERA_NO_CLIENTE;
                    
                    var isChamadoPlaying = XamvvmIoC.Resolve<IStopWatch>().IsRunning();

                    // Resumes only when the visit is waiting at the client, the stopwatch is
                    // stopped, and a cached wait start exists.
                    if (existeChamadoSimultaneo && !isChamadoPlaying && cacheDataInicioTempEspera != null)
                    {
                        // An unset cached date (default DateTime) falls back to the current time
                        // as the resume point.
                        var ticksUltimoTempoEsperaFoiPausado = cacheDataInicioTempEspera.DataInicioTempEspera != default(DateTime) ? cacheDataInicioTempEspera.DataInicioTempEspera.Ticks : DateTime.Now.Ticks;
                        XamvvmIoC.Resolve<IStopWatch>().Resume(ticksUltimoTempoEsperaFoiPausado);
                    }
                    else if (AppData.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE != StatusMobile.EM_ESPERA_NO_CLIENTE && AppData.CurrentStats?.ChamadoEmAndamento?.ID_STATUS_MOBILE != StatusMobile.A_CAMINHO) 
                    {
                        if (isChamadoPlaying) 
                        {
                            XamvvmIoC.Resolve<IStopWatch>().Stop();
                        }
                    }

                    await this.Update();
                });

               
            // Greets the technician by the first space-separated word of the name; for example, "A
            // B" gives "Olá, A!". A null user or name gives "Olá!".
            AppData.CurrentUserObservable
                    .Do(x =>
                    {
                    })
                    .Select(x => x?.NM_PRESTADOR_TECNICO)
                    .Subscribe(nome =>
                    {
                        if (nome == null)
                        {
                            PageTitle = $"Olá!";
                        }
                        else
                        {
                            PageTitle = $"Olá, {nome.Split(' ')[0]}!";
                        }
                    });
            HasMenuButton = true;
            QuickBarVisible = true;
            PageTitleVisible = true;
            TabBarVisible = true;
            HasHeader = true;

            DistributeCommand = new Command(Distribute);
            // True while a visit is in progress. This gates OpenWorkCommand and backs
            // IsUserWorking.
            var canOpenWork = AppData.CurrentStats
                .WhenAnyValue(x => x.ChamadoEmAndamento)
                .Select(visita => visita != null);


            canOpenWork
                .ToProperty(this, x => x.IsUserWorking, out _IsUserWorking);

            // Applies the same stopwatch rules whenever the in-progress status changes, whatever
            // the current tab. Resuming still needs a cached wait start.
            AppData.WhenAnyValue(x => x.CurrentStats.ChamadoEmAndamento.ID_STATUS_MOBILE)
                .Subscribe(
                    x =>
                    {
                        var x1 = XamvvmIoC.Resolve<IStopWatch>();
                        if (x == StatusMobile.EM_ESPERA_NO_CLIENTE && !x1.IsRunning())
                        {
                            var cacheDataInicioTempEspera = CacheManager.GetCacheDataInicioTempEspera();
                            if(cacheDataInicioTempEspera != null)
                            {
                                var ticksUltimoTempoEsperaFoiPausado = cacheDataInicioTempEspera.DataInicioTempEspera != default(DateTime) ? cacheDataInicioTempEspera.DataInicioTempEspera.Ticks : DateTime.Now.Ticks;
                                x1.Resume(ticksUltimoTempoEsperaFoiPausado);
                            }
                        }
                        else if (x != StatusMobile.EM_ESPERA_NO_CLIENTE && x != StatusMobile.A_CAMINHO)
                        {
                            if (x1.IsRunning())
                            {
                                x1.Stop();
                            }
                        }
                    });

            // Refresh is disabled while an update is in progress, so taps cannot stack requests.
            // IsBusy is read again when the command runs: the RefreshView bound to IsBusy runs the
            // command as IsBusy turns true, before CanExecute has seen the change, and each such
            // run would request the next update.
            UpdateCommand = ReactiveCommand
                .CreateFromTask(() => IsBusy ? Task.FromResult(false) : Update(),
                    this.WhenAnyValue(x => x.IsBusy)
                        .Select(x => !x));

            // Enabled only while canOpenWork reports a visit in progress.
            ReactiveCommand<Unit, Unit> openWork = ReactiveCommand
                .CreateFromTask(OpenWork,
                    canOpenWork);

            OpenWorkCommand = openWork;

            // Any date event from AppData triggers a refresh.
            AppData.DateEvents.Subscribe(async obj =>
            {
                await Update();
            });

            var stats = AppData.CurrentStats;

            // Always publishes exactly five slots. Missing keys stay 0 and keys outside 0 to 4 are
            // dropped. For example, {0:3, 2:1, 7:5} becomes [3, 0, 1, 0, 0].
            stats.WhenAnyValue(x => x.ChamadosADistribuir)
                .Subscribe(dict =>
                {
                    var hsDict = new List<int>() { 0, 0, 0, 0, 0 };
                    if (dict != null)
                        foreach (var item in dict.Keys)
                        {
                            if (item >= 0 && item <= 4)
                                hsDict[item] = stats.ChamadosADistribuir[item];
                        }
                    ChamadosADistribuir = hsDict;
                });
            stats.WhenAnyValue(x => x.ProximoChamado)
                .Subscribe(
                    x =>
            {
                ProximoChamadoLabel = x != null
                      ? $@"Próximo chamado {x.ID_CHAMADO}"
                      : $@"Sem próximo chamado";
            });

            // The count and the Tab4Badge text are set on a pool thread inside the loading modal.
            // For example, 3 shows "3" on the badge and 0 clears it to an empty string.
            stats.WhenAnyValue(x => x.ChamadosAtivos)
                .ObserveOn(RxApp.MainThreadScheduler)
                .SubscribeOn(RxApp.MainThreadScheduler)
                .Subscribe(async i =>
                {
                    await ShowLoadingModal(async () =>
                    {
                        await Task.Run(() =>
                        {
                            ChamadosAtivos = i;
                            if (ChamadosAtivos > 0)
                            {
                                AppData.Tab4Badge = ChamadosAtivos.ToString();
                            }
                            else
                            {
                                AppData.Tab4Badge = "";
                            }
                        });
                    });
                });

            stats.WhenAnyValue(x => x.ChamadoEmAndamento)
                .Subscribe(chamado =>
                {
                    HasAtendimentoEmAndamento = chamado != null;
                });

            // Evaluated once, at construction. Later calls to StopSurveyNotificationsForToday do
            // not change this property.
            ShouldDisplaySurveyNotification = CheckSurveyNotification();
        }

        /// <summary>
        /// Returns false while offline without requesting anything. Otherwise it starts
        /// RequestVisitasUpdate on another task without awaiting it, so true means a request was
        /// started, not finished.
        /// </summary>
        async Task<bool> Update()
        {
            return await Task.Run(() =>
            {
                if (Service.CurrentConnectionState == ConnectionState.Offline)
                    return false;

                Task.Run(() => { JSONServices.Current.RequestVisitasUpdate(); }).ConfigureAwait(false);
                return true;
            });
        }

        /// <summary>
        /// Returns false after a fixed end date. Up to that date, it returns true when no date is
        /// stored, the stored text does not parse, or the stored date is before today. It returns
        /// false when the stored date is today or later.
        /// </summary>
        bool CheckSurveyNotification()
        {
            var endDate = new DateTime(2021, 10, 22);
            var now = DateTime.Today;
            if (now > endDate) return false;
            var result = true;
            if (!string.IsNullOrEmpty(Settings.LastSurveyNotification))
            {
                try
                {
                    // With a null provider, the "/" in the format is the current culture's date
                    // separator. This matches the way StopSurveyNotificationsForToday writes the
                    // value.
                    result = !DateTime.TryParseExact(Settings.LastSurveyNotification, "yyyy/MM/dd", null, DateTimeStyles.None, out var parsedDate) || parsedDate < now;
                }
                catch (FormatException)
                {
                    result = true;
                }
            }
            return result;
        }

        public void StopSurveyNotificationsForToday()
        {
            // Storing today's date suppresses the notification until tomorrow, because the check
            // requires the stored date to be earlier than today.
            Settings.LastSurveyNotification = DateTime.Today.ToString("yyyy/MM/dd");
        }
    }
}
