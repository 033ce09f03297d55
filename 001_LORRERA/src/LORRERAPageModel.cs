/*
 * Base page model shared by the app's pages: it exposes the current App's services, header, menu
 * and tab-bar flags, and a set of ReactiveUI commands for navigation, notifications, account
 * actions and switching environment. The navigation helpers queue each push or pop on the main
 * thread and then wait one second. ShowLoadingModal shows a LoadingAlertPopup over the static
 * NavigationPage while a task runs. Most commands share one gate: they set ExecutingCommand, which
 * disables every command built with CanExecuteCommand, and a two-second delay clears it on the
 * main thread. Connection state from the WebService drives IsConnected, IsDisconnected and the
 * offline checks, and ITimeAwareModel subclasses get matching date events passed to UpdateByEvent.
 */
#region

using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using System.Windows.Input;
using Akavache;
using LORRERA.CustomElements;
using LORRERA.Pages;
using LORRERA.PageModels;
using Xamarin.CommunityToolkit.Extensions;
using PopupNavigation = Rg.Plugins.Popup.Services.PopupNavigation;
using Xamarin.Forms;
using ReactiveUI;
using LORRERA.Services;
using LORRERA.Views;
using Xamvvm;

#endregion

namespace LORRERA
{
    /// <summary>
    /// Deriving from ReactiveObject is what lets the RaiseAndSetIfChanged setters and the
    /// ToProperty helpers raise change notifications for bindings; IBasePageModel is the type the
    /// navigation extension methods called on this (push, pop, GetCurrentPage) work with.
    /// </summary>
    public class LORRERAPageModel : ReactiveObject, IBasePageModel
    {
        // Interactions (reactive)
        private readonly Interaction<string, Unit> _OfflineInteraction;
        /// <summary>
        /// Both interactions are created in the constructor and never replaced; a view must
        /// register a handler before a command awaits Handle on them, or ReactiveUI raises an
        /// unhandled-interaction error.
        /// </summary>
        private readonly Interaction<string, Unit> _ConnectionErrorInteraction;
        public Interaction<string, Unit> OfflineInteraction => _OfflineInteraction;
        public Interaction<string, Unit> ConnectionErrorInteraction => _ConnectionErrorInteraction;

        // Services
        public WebService Service => (Application.Current as App).Service;
        public AppData AppData => (Application.Current as App).Data;
        /// <summary>
        /// Used by ChangeEnvironmentCommand to refuse a switch while data is uploading or still
        /// queued.
        /// </summary>
        public SyncManager CurrentSyncManager => (Application.Current as App).CurrentSyncManaer;
        /// <summary>
        /// Resolved again on each read, so it reflects whatever page is on top at that moment.
        /// </summary>
        public Page CurrentPage => this.GetCurrentPage();

        // Reactive properties
        public static string DefaultOfflineMessage = "Você precisa de acesso a internet para continuar.";
        /// <summary>
        /// Used only by EditarDadosCommand, and checked before the generic offline message, so a
        /// proxied-server outage reports this text even when the device itself is online.
        /// </summary>
        public static string ServerOfflineMessage = "Sistema operando em modo offline. Serviço temporariamente indisponível.";
        /// <summary>
        /// Assigned in the constructor from the service's CurrentConnectionState; reading
        /// IsConnected before that assignment would throw.
        /// </summary>
        private ObservableAsPropertyHelper<bool> _IsConnected;
        public bool IsConnected => _IsConnected.Value;
        private ObservableAsPropertyHelper<bool> _IsDisconnected;
        public bool IsDisconnected => _IsDisconnected.Value;

        // General properties with getters/setters
        private bool _HasHeader = true;
        public bool HasHeader { get => _HasHeader; set => this.RaiseAndSetIfChanged(ref _HasHeader, value); }
        private bool _HasBackButton;
        public bool HasBackButton { get => _HasBackButton; set => this.RaiseAndSetIfChanged(ref _HasBackButton, value); }
        private bool _HasMenuButton;
        /// <summary>
        /// Setter is protected so only subclasses decide whether the menu shows; HasQueue is true
        /// only when this flag is set.
        /// </summary>
        public bool HasMenuButton { get => _HasMenuButton; protected set => this.RaiseAndSetIfChanged(ref _HasMenuButton, value); }
        private string _PageTitle;
        public string PageTitle { get => _PageTitle; set => this.RaiseAndSetIfChanged(ref _PageTitle, value); }
        private bool _IsBusy;
        public bool IsBusy { get => _IsBusy; protected set => this.RaiseAndSetIfChanged(ref _IsBusy, value); }
        /// <summary>
        /// Single gate for all commands built with CanExecuteCommand: while true none of them can
        /// execute.
        /// </summary>
        private bool _ExecutingCommand;
        public bool ExecutingCommand { get => _ExecutingCommand; protected set => this.RaiseAndSetIfChanged(ref _ExecutingCommand, value); }
        private string _ServerMessage;
        public string ServerMessage { get => _ServerMessage; set => this.RaiseAndSetIfChanged(ref _ServerMessage, value); }


        // properties
        protected bool AwareEvenOffline { get; set; }
        /// <summary>
        /// Static and shared by every page model; both ShowLoadingModal overloads return without
        /// showing a popup while it is null, so it must be assigned before any loading modal can
        /// appear.
        /// </summary>
        public static INavigation NavigationPage { get; set; }


        // Commands
        private ICommand _GoBackCommand;
        public ICommand GoBackCommand { get => _GoBackCommand; set => this.RaiseAndSetIfChanged(ref _GoBackCommand, value); }
        private ICommand _GoBackModalCommand;
        public ICommand GoBackModalCommand { get => _GoBackModalCommand; set => this.RaiseAndSetIfChanged(ref _GoBackModalCommand, value); }
        private ICommand _OpenNotificationListCommand;
        public ICommand OpenNotificationListCommand { get => _OpenNotificationListCommand; set => this.RaiseAndSetIfChanged(ref _OpenNotificationListCommand, value); }
        private ICommand _OpenNotificationViewCommand;
        public ICommand OpenNotificationViewCommand { get => _OpenNotificationViewCommand; set => this.RaiseAndSetIfChanged(ref _OpenNotificationViewCommand, value); }
        private ICommand _OpenBadgeCommand;
        public ICommand OpenBadgeCommand { get => _OpenBadgeCommand; set => this.RaiseAndSetIfChanged(ref _OpenBadgeCommand, value); }
        private ICommand _OpenChamadosAtivosCommand;
        public ICommand OpenChamadosAtivosCommand { get => _OpenChamadosAtivosCommand; set => this.RaiseAndSetIfChanged(ref _OpenChamadosAtivosCommand, value); }
        private ICommand _OpenCurrentCommand;
        public ICommand OpenCurrentCommand { get => _OpenCurrentCommand; set => this.RaiseAndSetIfChanged(ref _OpenCurrentCommand, value); }
        /// <summary>
        /// Set from CurrentSyncManager.TotalToUpload: true only when the sync manager exists, the
        /// count is above zero and HasMenuButton is true, e.g. 3 items with a menu button gives
        /// true, 0 items gives false; it is recomputed only when the count changes.
        /// </summary>
        private bool _HasQueue;
        public bool HasQueue { get => _HasQueue; set => this.RaiseAndSetIfChanged(ref _HasQueue, value); }
        /// <summary>
        /// True whenever PageTitle is non-empty, e.g. "" gives false and "Home" gives true.
        /// </summary>
        private ObservableAsPropertyHelper<bool> _IsTitleVisible;
        public bool IsTitleVisible => _IsTitleVisible.Value;

        // QuickBar Properties
        private bool _QuickBarVisible;
        public bool QuickBarVisible { get => _QuickBarVisible; set => this.RaiseAndSetIfChanged(ref _QuickBarVisible, value); }
        private bool _PageTitleVisible;
        public bool PageTitleVisible { get => _PageTitleVisible; set => this.RaiseAndSetIfChanged(ref _PageTitleVisible, value); }
        /// <summary>
        /// Combined with AppData.IsAdmin so that at most one of AdminTabBarVisible and
        /// UserTabBarVisible is true.
        /// </summary>
        private bool _TabBarVisible;

        public bool TabBarVisible { get => _TabBarVisible; set => this.RaiseAndSetIfChanged(ref _TabBarVisible, value); }


        // QuickBar Commands
        private ICommand _AbrirTutorialTarefasCommand;
        public ICommand AbrirTutorialTarefasCommand { get => _AbrirTutorialTarefasCommand; set => this.RaiseAndSetIfChanged(ref _AbrirTutorialTarefasCommand, value); }
        private ICommand _EditarDadosCommand;
        public ICommand EditarDadosCommand { get => _EditarDadosCommand; set => this.RaiseAndSetIfChanged(ref _EditarDadosCommand, value); }
        private ICommand _AlterarSenhaCommand;
        public ICommand AlterarSenhaCommand { get => _AlterarSenhaCommand; set => this.RaiseAndSetIfChanged(ref _AlterarSenhaCommand, value); }
        private ICommand _ConfiguracoesCommand;
        public ICommand ConfiguracoesCommand { get => _ConfiguracoesCommand; set => this.RaiseAndSetIfChanged(ref _ConfiguracoesCommand, value); }
        private ICommand _ChatCommand;
        public ICommand ChatCommand { get => _ChatCommand; set => this.RaiseAndSetIfChanged(ref _ChatCommand, value); }
        private ICommand _OpenContactCASPopupCommand;
        /// <summary>
        /// Private setter: only the constructor assigns it.
        /// </summary>
        public ICommand OpenContactCASPopupCommand { get => _OpenContactCASPopupCommand; private set => this.RaiseAndSetIfChanged(ref _OpenContactCASPopupCommand, value); }
        private ICommand _SairCommand;
        public ICommand SairCommand { get => _SairCommand; set => this.RaiseAndSetIfChanged(ref _SairCommand, value); }
        private ICommand _RemoveUserPopupCommand;
        public ICommand RemoveUserPopupCommand { get => _RemoveUserPopupCommand; set => this.RaiseAndSetIfChanged(ref _RemoveUserPopupCommand, value); }
        /// <summary>
        /// TabBarVisible &amp;&amp; IsAdmin: visible true with admin true gives true here and false
        /// for the user bar; visible false gives false for both.
        /// </summary>
        private ObservableAsPropertyHelper<bool> _AdminTabBarVisible;
        public bool AdminTabBarVisible => _AdminTabBarVisible.Value;
        private ObservableAsPropertyHelper<bool> _UserTabBarVisible;
        public bool UserTabBarVisible => _UserTabBarVisible.Value;
        private ICommand _ChangeEnvironmentCommand;
        public ICommand ChangeEnvironmentCommand { get => _ChangeEnvironmentCommand; set => this.RaiseAndSetIfChanged(ref _ChangeEnvironmentCommand, value); }

        /// <summary>
        /// Fixed pause the push and pop helpers wait after queuing navigation, before their task
        /// completes.
        /// </summary>
        private static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Push the associated view without parameter
        /// </summary>
        protected async Task<Unit> Push<TPageModel>(Action<TPageModel> executeOnPageModel = null) where TPageModel : class, IBasePageModel
        {
            // The navigation is only queued on the main thread and not awaited, so the returned
            // task completes after the one-second delay whether or not the push has finished, and
            // an exception thrown by the push does not reach the caller.
            Device.BeginInvokeOnMainThread(async () => { await this.PushPageAsNewInstanceAsync(executeOnPageModel); });
            await Task.Delay(DefaultDelay);
            return Unit.Default;
        }

        /// <summary>
        /// Push the associated view without parameter
        /// </summary>
        protected async Task<Unit> PushModal<TPageModel>(Action<TPageModel> executeOnPageModel = null) where TPageModel : class, IBasePageModel
        {
            // Same as Push but opens the page modally; executeOnPageModel is handed to the
            // navigation call, which is how callers reassign the new page model's GoBackCommand.
            Device.BeginInvokeOnMainThread(async () => { await this.PushModalPageAsNewInstanceAsync(executeOnPageModel); });
            await Task.Delay(DefaultDelay);
            return Unit.Default;
        }

        /// <summary>
        /// Pops the PageModel (goes back to previous page) and updates its view
        /// </summary>
        protected async Task<Unit> Pop()
        {
            // Fire-and-forget pop followed by the same one-second wait; the Unit result lets it be
            // used as a reactive step.
            Device.BeginInvokeOnMainThread(async () => { await this.PopPageAsync(); });
            await Task.Delay(DefaultDelay);
            return Unit.Default;
        }

        /// <summary>
        /// Pops the PageModal (goes back to previous page) and updates its view
        /// </summary>
        protected async Task<Unit> PopModal()
        {
            // Any exception from the modal pop is discarded inside the queued action, so a failed
            // pop ends quietly after the delay.
            Device.BeginInvokeOnMainThread(async () => { try { await this.PopModalPageAsync(); } catch { } });
            await Task.Delay(DefaultDelay);
            return Unit.Default;
        }

        /// <summary>
        /// Show loading modal during expression execute
        /// </summary>
        protected async Task<T> ShowLoadingModal<T>(Func<Task<object>> execute)
        {
            // The popup is given the work through CloseWhenResult before it is shown; awaiting
            // ShowPopupAsync waits until the popup is dismissed, after which the result the popup
            // holds is read back as T.
            LoadingAlertPopup loadingAlertPopup = new LoadingAlertPopup();
            loadingAlertPopup.CloseWhenResult(execute);

            // With no NavigationPage the popup is never shown and default(T) is returned, e.g.
            // null for a reference type or 0 for int.
            if (NavigationPage == null)
                return default(T);

            // Exceptions from showing the popup are discarded, and the result is still read
            // afterwards.
            try { await NavigationPage?.ShowPopupAsync(loadingAlertPopup); } catch { }
            return loadingAlertPopup.GetCloseWhenResult<T>(); ;
        }

        /// <summary>
        /// Show loading modal during expression execute
        /// </summary>
        protected async Task<Unit> ShowLoadingModal(Func<Task> execute)
        {
            // Non-generic overload: the work goes into CloseWhen instead, and Unit is returned in
            // every case.
            LoadingAlertPopup loadingAlertPopup = new LoadingAlertPopup();
            loadingAlertPopup.CloseWhen = execute;

            if (NavigationPage == null)
                return Unit.Default;

            try { await NavigationPage?.ShowPopupAsync(loadingAlertPopup); } catch { }
            return Unit.Default;
        }

        // Controller ViewModel --------------------------------
        public LORRERAPageModel()
        {
            _IsTitleVisible = this.WhenAnyValue(x => x.PageTitle)
                .Select(x => !string.IsNullOrEmpty(x))
                .ToProperty(this, x => x.IsTitleVisible);

            // Shared by nearly every command below, so one running command blocks the rest until
            // ExecutingCommand goes back to false.
            var CanExecuteCommand = this.WhenAnyValue(x => x.ExecutingCommand).Select(x => !x);

            // Two back taps within two seconds produce one pop: the first sets ExecutingCommand,
            // the second finds the command unable to execute, and the delayed continuation clears
            // the flag on the main thread.
            GoBackCommand = ReactiveCommand.Create(() =>
            {
                ExecutingCommand = true;

                Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecutingCommand = false;
                    });
                });

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Pop();
                });
            }, CanExecuteCommand);

            // Modal variant of the back command; page models opened with PushModal get their
            // GoBackCommand replaced by their own instance of this command.
            GoBackModalCommand = ReactiveCommand.Create(() =>
            {
                ExecutingCommand = true;

                Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecutingCommand = false;
                    });
                });

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await PopModal();
                });
            }, CanExecuteCommand);

            // Create with an async lambda returns the Task as the command's result, so the command
            // completes at once; because the two-second delay is awaited here, the notification
            // fields are cleared and the list opens only after the wait, once the gate is already
            // released.
            OpenNotificationListCommand = ReactiveCommand.Create(async () =>
            {
                ExecutingCommand = true;
                await Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecutingCommand = false;
                    });
                });

                // Hides the menu and clears the pending notification text and data before the list
                // opens.
                AppData.MenuVisible = false;
                AppData.NotificationText = string.Empty;
                AppData.NotificationData = null;

                await ShowLoadingModal(async () =>
                {
                    await PushModal<NotificationListPageModel>(vm =>
                    {
                        // Makes the list's back button close the modal instead of popping a page
                        // from the navigation stack.
                        vm.GoBackCommand = vm.GoBackModalCommand;
                    });
                });
            }, CanExecuteCommand);

            // Takes the tapped NotificacaoData as its parameter; the data is always recorded in
            // app.NotificationOpened, and the list is opened only when CheckNotificationOpen
            // returns false, after clearing Notification.
            OpenNotificationViewCommand = ReactiveCommand.Create((NotificacaoData data) =>
            {
                ExecutingCommand = true;
                Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecutingCommand = false;
                    });
                });

                Device.BeginInvokeOnMainThread(async () =>
                {
                    AppData.MenuVisible = false;
                    AppData.NotificationText = string.Empty;
                    AppData.NotificationData = null;

                    // Skips the notification handling entirely when the current application is not
                    // App.
                    if (Application.Current is App app)
                    {
                        app.NotificationOpened.NotificationOpenedAdd(data);
                        if (!app.NotificationOpened.CheckNotificationOpen())
                        {
                            app.NotificationOpened.Notification = null;
                            await ShowLoadingModal(async () =>
                            {
                                await PushModal<NotificationListPageModel>(vm =>
                                {
                                    vm.GoBackCommand = vm.GoBackModalCommand;
                                });
                            });
                        }
                    }
                });
            }, CanExecuteCommand);

            // Opens the badge page modally under a loading popup, gated like the other commands.
            OpenBadgeCommand = ReactiveCommand.Create(() =>
            {
                ExecutingCommand = true;
                Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecutingCommand = false;
                    });
                });

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await ShowLoadingModal(async () =>
                    {
                        await PushModal<BadgePageModel>();
                    });
                });
            }, CanExecuteCommand);

            // Pushes the single AppData.ChatPage instance rather than a new page, and replaces the
            // chat page model's GoBackCommand so that going back removes that page from the stack.
            ChatCommand = ReactiveCommand.Create(() =>
            {
                ExecutingCommand = true;
                Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecutingCommand = false;
                    });
                });

                AppData.MenuVisible = false;

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await this.PushPageAsync(AppData.ChatPage, (ChatWebviewPageModel vm) =>
                    {
                        vm.GoBackCommand = ReactiveCommand.CreateFromTask(async () =>
                            {
                                await this.RemovePageAsync(AppData.ChatPage);
                            });
                    }, true);
                });
            }, CanExecuteCommand);

            // Built without CanExecuteCommand and does not touch ExecutingCommand, so it can run
            // while other commands are blocked; the popup receives ChatCommand, so its chat option
            // goes through the same gated command.
            OpenContactCASPopupCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await ShowLoadingModal(async () =>
                {
                    await PopupNavigation.Instance.PushAsync(new Pages.ContactCASPopup()
                    {
                        CallCentralCommand = AppData.CallCentralCommand,
                        OpenChatCommand = ChatCommand
                    });
                });
            });

            // Shows an ItemsListQuantityPopup built from a fixed in-code list of items; as with
            // the other async Create commands, the popup opens only after the awaited two-second
            // delay.
            AbrirTutorialTarefasCommand = ReactiveCommand.Create(async () =>
            {
                ExecutingCommand = true;
                await Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecutingCommand = false;
                    });
                });

                AppData.MenuVisible = false;

                Device.BeginInvokeOnMainThread(async () =>
                {
                    var source = new[]
                    {
                        new Models.SelectableItemWithQuantity {Name = "Tarefa 01"},
                        new Models.SelectableItemWithQuantity {Name = "Tarefa 02"},
                        new Models.SelectableItemWithQuantity {Name = "Tarefa 03"},
                        new Models.SelectableItemWithQuantity {Name = "Tarefa 02"},
                        new Models.SelectableItemWithQuantity {Name = "Tarefa 03"},
                        new Models.SelectableItemWithQuantity {Name = "Tarefa 02"},
                        new Models.SelectableItemWithQuantity {Name = "Tarefa 03"},
                    };
                    await PopupNavigation.Instance.PushAsync(
                        new Views.ItemsListQuantityPopup
                        {
                            BindingContext = new ItemsListQuantityPopupModel(source)
                            {
                                PopupTitle = "ADICIONAR TAREFA",
                                DoneButtonText = "ADICIONAR",
                            },
                        });
                });
            }, CanExecuteCommand);

            // Opens user details only when both the proxied server and the connection are up;
            // otherwise the matching offline message goes to OfflineInteraction and nothing is
            // pushed.
            EditarDadosCommand = ReactiveCommand.Create(() =>
            {
                ExecutingCommand = true;
                Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecutingCommand = false;
                    });
                });

                AppData.MenuVisible = false;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (Service.IsProxiedServerOffline)
                    {
                        await OfflineInteraction.Handle(ServerOfflineMessage);
                    }
                    else if (Service.CurrentConnectionState == ConnectionState.Offline)
                    {
                        await OfflineInteraction.Handle(DefaultOfflineMessage);
                    }
                    else
                    {
                        await ShowLoadingModal(PushUserDetails);
                    }
                });
            }, CanExecuteCommand);

            // Checks only the device connection state, not IsProxiedServerOffline, before opening
            // password change.
            AlterarSenhaCommand = ReactiveCommand.Create(() =>
            {
                ExecutingCommand = true;
                Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecutingCommand = false;
                    });
                });

                AppData.MenuVisible = false;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (Service.CurrentConnectionState == ConnectionState.Offline)
                    {
                        await OfflineInteraction.Handle(DefaultOfflineMessage);
                    }
                    else
                    {
                        await ShowLoadingModal(PushPasswordRecovery);
                    }
                });
            }, CanExecuteCommand);

            // CreateFromTask makes the command wait for the whole load; the label shows a loading
            // text while GetPrestadorAutente runs for AppData.CurrentUser.ID_PRESTADOR, so
            // CurrentUser must be set when this runs.
            ConfiguracoesCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                ExecutingCommand = true;
                await Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecutingCommand = false;
                    });
                });

                AppData.TextConfiguracoes = AppData.LabelWithImage("\uF013", "CONFIGURAÇÕES (carregando...)", Color.White, 14);

                await ShowLoadingModal(async () =>
                {
                    await Service.GetPrestadorAutente(AppData.CurrentUser.ID_PRESTADOR);
                });

                // Runs after the loading modal closes: the label goes back to its normal text,
                // permissions are re-checked and the settings box is shown.
                AppData.TextConfiguracoes = AppData.LabelWithImage("\uF013", "CONFIGURAÇÕES", Color.White, 14);
                AppData.VerifyPermissions();
                AppData.BoxConfigInvisible = false;
            }, CanExecuteCommand);

            // The confirmation uses the current page cast to ContentPage, so the top page must be
            // a ContentPage or the DisplayAlert call throws NullReferenceException.
            SairCommand = ReactiveCommand.Create(async () =>
            {
                ExecutingCommand = true;
                await Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecutingCommand = false;
                    });
                });

                AppData.MenuVisible = false;

                if (await (this.GetCurrentPage() as ContentPage).DisplayAlert("Sair do app", "Deseja realmente efetuar logoff? Você será redirecionado para a tela de login.", "Sim", "Não"))
                {
                    // Clears stored credentials and sets the token to InvalidToken, so the next
                    // session has to sign in again.
                    Settings.Login = string.Empty;
                    Settings.Password = string.Empty;
                    Settings.OAuthToken = Settings.InvalidToken;

                    // User clearing and root reset happen on the main thread, replacing the
                    // navigation stack with the signup navigator.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        AppData.CurrentUser = null;
                        this.SetNewRootAndResetAsync<SignupPageModelNavigator>(true);
                    });
                }
            }, CanExecuteCommand);

            // Unlike the others, this command releases the gate in finally, as soon as the loading
            // popup returns, rather than after a fixed delay; exceptions from the popup are
            // discarded.
            RemoveUserPopupCommand = ReactiveCommand.Create(async () =>
            {
                ExecutingCommand = true;
                try
                {
                    await ShowLoadingModal(async () => 
                    { 
                        await PopupNavigation.Instance.PushAsync(new RemoveUserPopup(), true);
                    });
                }
                catch (Exception) { }
                finally { ExecutingCommand = false; }
            }, CanExecuteCommand);

            var isAdmin = this.AppData.WhenAnyValue(x => x.IsAdmin);
            var tabBarVisible = this.WhenAnyValue(x => x.TabBarVisible);

            // CombineLatest emits only once both sources have a value; WhenAnyValue emits the
            // current value on subscription, so both helpers get an initial value straight away.
            _AdminTabBarVisible = tabBarVisible            
            .CombineLatest(isAdmin, (visible, admin) => visible && admin)
            .ToProperty(this, x => x.AdminTabBarVisible);

            _UserTabBarVisible = tabBarVisible
                .CombineLatest(isAdmin, (visible, admin) => visible && !admin)
                .ToProperty(this, x => x.UserTabBarVisible);

            // Initializes reactive components
            _ConnectionErrorInteraction = new Interaction<string, Unit>();
            // The commands above read OfflineInteraction only when they execute, so creating it
            // here, after they are built, is enough.
            _OfflineInteraction = new Interaction<string, Unit>();

            // Reads Service while the constructor runs, so App.Service must already exist before
            // any page model is created.
            var serviceState = Service.WhenAnyValue(x => x.CurrentConnectionState);
            _IsDisconnected = serviceState
                .Select(x => x == ConnectionState.Offline)
                .ToProperty(this, x => x.IsDisconnected);

            _IsConnected = serviceState
                .Select(x => x != ConnectionState.Offline)
                .ToProperty(this, x => x.IsConnected);

            // Shares the command instance owned by AppData rather than building a new one.
            OpenChamadosAtivosCommand = AppData.OpenIssuesTabCommand;
            
            // If an ITimeAwarePage subscribes to DateEvents when this view changes its unique date
            if (this is ITimeAwareModel)
            {
                // Each DateEvents value is compared with the model's Date; UpdateByEvent runs only
                // on a match and when the connection is not Offline or AwareEvenOffline is set,
                // e.g. a matching date while Offline with AwareEvenOffline false is ignored.
                ITimeAwareModel timeAware = this as ITimeAwareModel;
                AppData.DateEvents.Subscribe(date =>
                {
                    if (timeAware.Date == date)
                    {
                        if (Service.CurrentConnectionState != ConnectionState.Offline || AwareEvenOffline)
                        {
                            timeAware.UpdateByEvent(date);
                        }
                    }
                });
            }

            // Returns Unit on every path; it refuses the switch while an upload is running or any
            // item still awaits upload, and otherwise asks for confirmation naming the target
            // environment.
            ChangeEnvironmentCommand = ReactiveCommand.Create(async () =>
            {
                ExecutingCommand = true;
                await Task.Delay(TimeSpan.FromSeconds(2)).ContinueWith(_ =>
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ExecutingCommand = false;
                    });
                });

                AppData.MenuVisible = false;

                var page = this.GetCurrentPage() as ContentPage;

                if (CurrentSyncManager.IsUploadingData)
                {
                    await page.DisplayAlert("Alternar de ambiente", $"Upload de chamados em andamento. Aguarde o envio de todos os dados antes de trocar de ambiente.", "OK");
                    return Unit.Default;
                }
                else if (await CurrentSyncManager.TotalItemToUpload() > 0)
                {
                    await page.DisplayAlert("Alternar de ambiente", $"Existe(m) chamado(s) que necessitam de upload. Envie todos os chamados antes de trocar de ambiente.", "OK");
                    return Unit.Default;
                }
                
                // Names the environment being switched to, the opposite of the current
                // UseDevEnvironment value.
                var toEnvironment = Settings.UseDevEnvironment 
                    ? "PRODUÇÃO" 
                    : "HOMOLOGAÇÃO";

                if (!await page.DisplayAlert("Alternar de ambiente", $"Deseja realmente trocar para o ambiente de {toEnvironment}? Você será redirecionado para a tela de login.", "Sim", "Não"))
                {
                    return Unit.Default;
                }

                // For each cache, InvalidateAll then Vacuum; Concat subscribes to each step only
                // after the previous one completes, so the three caches are cleared one after
                // another: user account, secure, then local machine.
                IObservable<Unit> invalidateUser = BlobCache.UserAccount.InvalidateAll().Concat(BlobCache.UserAccount.Vacuum());
                IObservable<Unit> invalidateSecure = BlobCache.Secure.InvalidateAll().Concat(BlobCache.Secure.Vacuum());
                IObservable<Unit> invalidateMisc = BlobCache.LocalMachine.InvalidateAll().Concat(BlobCache.LocalMachine.Vacuum());

                // The settings change runs only in the completion callback; if any cache step
                // raises an error the error handler ends the sequence, completion never fires and
                // the environment, credentials and user stay as they were.
                invalidateUser.Concat(invalidateSecure).Concat(invalidateMisc).Subscribe(
                    unit => { },
                    exc => { },
                    () => Device.BeginInvokeOnMainThread(() =>
                        {
                            Settings.Login = string.Empty;
                            Settings.Password = string.Empty;
                            // Flipped only after every cache has been cleared, so no cached data
                            // remains when the other environment is used.
                            Settings.UseDevEnvironment = !Settings.UseDevEnvironment;
                            AppData.CurrentUser = null;
                            Settings.OAuthToken = Settings.InvalidToken;

                            this.SetNewRootAndResetAsync<SignupPageModelNavigator>(true);
                        })
                    );

                return Unit.Default;
            }, CanExecuteCommand);

            // Reactive 
            this.WhenAnyValue(x => x.CurrentSyncManager.TotalToUpload).Subscribe(x => HasQueue = CurrentSyncManager != null && x > 0 && HasMenuButton);

            // Get notifications info
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Runs once for each page model created, and only when the current user has a
                // non-empty ID_PRESTADOR_TECNICO; the null-conditional chain also covers a null
                // AppData or CurrentUser.
                if (!string.IsNullOrEmpty(AppData?.CurrentUser?.ID_PRESTADOR_TECNICO))
                {
                    var response = await Service.NotificacaoTotalPendente(AppData.CurrentUser.ID_PRESTADOR_TECNICO);
                    (Application.Current as App).Data.NotificationTotalPending = response;
                }
            });

            // Not gated by CanExecuteCommand; it does nothing when there is no ChamadoEmAndamento.
            OpenCurrentCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                if (AppData.CurrentStats.ChamadoEmAndamento == null)
                {
                    return; // nenhum chamado em andamento
                }

                // When the status page is already on top its modal is popped first, so the push
                // below does not stack a second copy on it; errors from that pop are discarded.
                if (this.GetCurrentPage() is UpdateStatusPage)
                {
                    try { await this.PopModalPageAsync(); } catch { }
                }

                // Assigning null before the in-progress visit means the property changes twice, so
                // a setter that skips equal values still notifies even when the same visit is
                // assigned again.
                AppData.VisitaEmEdicao = null;
                AppData.VisitaEmEdicao = AppData.CurrentStats.ChamadoEmAndamento;
                await PushModal<UpdateStatusModelPageModelNavigator>();
            });
        }

        /// <summary>
        /// Passed by method group to ShowLoadingModal; opens the user details modal in update mode,
        /// prefilled with the current user and closed by its modal back command.
        /// </summary>
        private async Task PushUserDetails()
        {
            await this.PushModal<UserDetailsPageModel>(vm =>
            {
                vm.GoBackCommand = vm.GoBackModalCommand;
                vm.IsUpdate = true;
                vm.Tecnico = AppData.CurrentUser;
            });
        }

        /// <summary>
        /// Opens password recovery with IsSMSRecovery off, and with a back command that closes the
        /// modal.
        /// </summary>
        private async Task PushPasswordRecovery()
        {
            await this.PushModal<PasswordRecoveryPageModel>(vm =>
            {
                vm.IsSMSRecovery = false;
                vm.GoBackCommand = vm.GoBackModalCommand;
            });
        }
    }
}
