/*
 * Sets up the app's shared services, page factory and lifecycle hooks. The constructor configures
 * image loading, registers page models with the factory, shows the cached login navigation page,
 * and starts a background task that opens connectivity monitoring and, on first run, clears the
 * signup session. OnSleep caches any in-progress ChamadoEmAndamento and, two seconds later, starts
 * the background service unless OnResume has run in between. OnResume stops that service, replays
 * pending sync requests and raises IsResumeEvent.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamvvm;
using LORRERA.Custom_Elements.StopWatchControl;
using LORRERA.Connectivity;
using LORRERA.PageModels;
using LORRERA.Pages;
using LORRERA.Services;
using FFImageLoading;
using FFImageLoading.Config;
using LORRERA.API;
using System.Globalization;
using LORRERA.Notifications;
using System.Runtime.CompilerServices;
using static Xamvvm.ApplicationExtensions;
using LORRERA.Helpers;
using Xamarin.CommunityToolkit.Helpers;

namespace LORRERA
{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class App : Application
	{
		/// <summary>
		/// _taskIsRunning stays true from when OnSleep schedules a cache-and-start cycle until its
		/// delayed continuation finishes, so repeated sleeps in that window schedule nothing new.
		/// </summary>
		private bool _taskIsRunning = false, _hasWatchRunning = false;
		/// <summary>
		/// Created at the end of the constructor, so handlers can only be added once an App
		/// instance has been built.
		/// </summary>
		private static WeakEventManager _isResumeEvent;
		private bool _isFirstStartService = true;
		/// <summary>
		/// OnSleep sets this false and OnResume sets it true; the delayed continuation in OnSleep
		/// reads it to skip starting the background service if the app came back within two
		/// seconds.
		/// </summary>
		private bool _isAppResumed = true;
		private static WeakEventManager _isSleepEvent;

		private WebService _Service;
		public WebService Service => _Service ?? (_Service = new WebService ());

		private NotificationOpened _NotificationOpened;

		public NotificationOpened NotificationOpened => _NotificationOpened ?? (_NotificationOpened = NotificationOpened.GetInstance ());

		private AppData _Data;
		public AppData Data => _Data ?? (_Data = new AppData ());

		private SyncManager _SyncManager;
		/// <summary>
		/// Remains null until the awaited SyncManager.CreateSyncManager completes, which is why
		/// OnResume checks for null.
		/// </summary>
		public SyncManager CurrentSyncManaer => _SyncManager;

		/// <summary>
		/// Ocorre quando o app <see cref="App"/> está em background.
		/// </summary>
		public static event EventHandler IsSleepEvent
		{
			add => _isSleepEvent.AddEventHandler (value);
			remove => _isSleepEvent.RemoveEventHandler (value);
		}

		/// <summary>
		/// Ocorre quando o app <see cref="App"/> está ativo.
		/// </summary>
		public static event EventHandler IsResumeEvent
		{
			add => _isResumeEvent.AddEventHandler (value);
			remove => _isResumeEvent.RemoveEventHandler (value);
		}

		/// <summary>
		/// The constructor calls this without waiting, so construction finishes before _SyncManager
		/// is set.
		/// </summary>
		private async void CreateSyncManager()
		{
			_SyncManager = await SyncManager.CreateSyncManager ();
		}

		public App ()
		{
			InitializeComponent ();

			// FFImageLoading downloads go through the HttpClient returned by CustomHttpClient.
			ImageService.Instance.Initialize (new Configuration
			{
				HttpClient = CustomHttpClient.HttpClient ()
			});

			_Data = new AppData ();
			_Service = new WebService ();

			XamvvmIoC.RegisterSingleton<IStopWatch, StopWatch>();

			var factory = new XamvvmFormsRxUIFactory(this);
#pragma warning disable CS0612 // Tipo ou membro obsoleto

			factory.RegisterNavigationPage<StartPageModelNavigator>(() =>
			{
				return this.GetPageAsNewInstance<StartPageModel>();
			});

			factory.RegisterNavigationPage<DistributePageModelNavigator>(() =>
			{
				return this.GetPageAsNewInstance<DistributePageModel>();
			});

			factory.RegisterNavigationPage<PeoplePageModelNavigator>(() =>
			{
				return this.GetPageAsNewInstance<PeoplePageModel>();
			});

			factory.RegisterNavigationPage<IssuesPageModelNavigator>(() =>
			{
				return this.GetPageAsNewInstance<IssuesPageModel>();
			});

			factory.RegisterNavigationPage<SignupPageModelNavigator>(() =>
			{
				return this.GetPageAsNewInstance<CheckCPFPageModel>();
			});

			factory.RegisterNavigationPage<CheckLoginPageModelNavigator>(() =>
			{
				return this.GetPageAsNewInstance<CheckLoginPageModel>();
			});

			factory.RegisterPage<UpdateStatusPageModel>(() =>
			{
				return new UpdateStatusPageModel();
			}, () =>
			{
				return new UpdateStatusPage();
			});

			factory.RegisterPage<PhotosSchedulePageModel>(() =>
			{
				return new PhotosSchedulePageModel();
			}, () =>
			{
				return new PhotosSchedulePage();
			});

			factory.RegisterNavigationPage<UpdateStatusModelPageModelNavigator>(() =>
			{
				return this.GetPageAsNewInstance<UpdateStatusPageModel>();
			});
#pragma warning restore CS0612 // Tipo ou membro obsoleto
			// Set after every registration so that the GetPageFromCache calls below can resolve
			// the registered navigators.
			XamvvmCore.SetCurrentFactory(factory);

			// Runs on the thread pool; the constructor does not wait for it and goes on to set
			// MainPage.
			Task.Run(async () =>
			{
				Data.NetworkManager.OpenConnectivityMonitoring(false);

				if (!Settings.FirstRun&&!Data.NetworkManager.IsConnected)
				{

					await Task.Run(() =>
					{
						// Loops with no delay until the network manager reports a connection,
						// holding this task until then.
						while (!Data.NetworkManager.IsConnected) { }
					});

				}

				// On first run the cached signup navigation page is fetched and its root is cast
				// to CheckCPFPage so its view model can clear the session.
				if(Settings.FirstRun)
				{
					Settings.ContinueWithoutInternetConn = false;

					await ((CheckCPFPage)((NavigationPage)Xamvvm.ApplicationExtensions
						.GetPageFromCache<SignupPageModelNavigator>(this, null, null)).RootPage)
						.ViewModel.CleanSessionAsync();
				}

			}).ConfigureAwait (false);

			IBasePage<CheckLoginPageModelNavigator> TempPage = this.GetPageFromCache<CheckLoginPageModelNavigator>();

			MainPage = TempPage as Page;

			CreateSyncManager ();
			// New threads format dates and numbers with pt-BR unless they set their own culture.
			CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("pt-BR");
			_isResumeEvent = new WeakEventManager();
			_isSleepEvent = new WeakEventManager();
		}

		protected override void OnResume ()
		{
			base.OnResume ();
			DependencyService.Get<IBackgroundService> (DependencyFetchTarget.GlobalInstance).Stop ();
			if (_SyncManager != null)
				_SyncManager.ReplayRequests ();
			_isAppResumed = true;
			_isResumeEvent.RaiseEvent (this, null, nameof (IsResumeEvent));
		}

		protected override void OnSleep ()
		{
			base.OnSleep ();

			// An open media picker leads to the background service being started right away.
			if (LorreraMediaPicker.IsMediaPickerOpen) {
				DependencyService.Get<IBackgroundService> (DependencyFetchTarget.GlobalInstance).Start ();
			}

			if (Data.CurrentStats.ChamadoEmAndamento != null) {
				if (!_taskIsRunning) {
					Task.Run (() => {
						return CacheManager.CacheChamado (Data.CurrentStats.ChamadoEmAndamento);
					});
					// After two seconds the service is started only if the app is still asleep and
					// the picker is closed; the flag is reset on both paths, including when Start
					// throws.
					Task.Delay (2000).ContinueWith (task => {
						if (task.IsCompleted) {
							try {
								if (!_isAppResumed&&!LorreraMediaPicker.IsMediaPickerOpen) {
									DependencyService.Get<IBackgroundService> (DependencyFetchTarget.GlobalInstance).Start ();
								}
								_taskIsRunning = false;
							} catch {
								_taskIsRunning = false;
							}
						}
					});
					// These run right after scheduling, well before the two-second continuation
					// reads or resets them.
					_isAppResumed = false;
					_taskIsRunning = true;
				}
			}

			_isSleepEvent.RaiseEvent (this, null, nameof (IsSleepEvent));
		}

		private void IdsAvailable (String userID, String pushToken)
		{
			Data.IdsAvailable (userID, pushToken);
		}
	}
}
