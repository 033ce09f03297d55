/*
 * Holds app-wide state as one ReactiveUI object: the current user (a PrestadorTecnico), the tab
 * bar, menu labels, badges, location-permission texts, the Wi-Fi upload setting, the sync log and
 * push identifiers. Setting CurrentUser saves it to a local JSON file and the cache, and pushes it
 * through a replaying subject; the admin flag and the admin-only badge visibilities are derived
 * from that user. Tab commands call SwitchToTab, which changes the TabController page on the main
 * thread. The Open...At methods, which the notification handlers registered in the constructor
 * call, first push a date or ID into a subject and then run a tab command, so listening pages can
 * react. Position updates from a GeolocatorUpdater, started once by StartGeolocationManager, are
 * sent to the server and then checked for geofencing events.
 */
using ImageCircle.Forms.Plugin.Abstractions;
using ReactiveUI;
using Splat;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Reactive.PlatformServices;
using System.Threading.Tasks;
using System.Windows.Input;
using LORRERA.API;
using LORRERA.Custom_Elements;
using LORRERA.FirebaseAnalytics;
using LORRERA.Models;
using LORRERA.Notifications;
using LORRERA.Pages;
using LORRERA.Services;
using LORRERA.Services.Extras;
using LORRERA.Services.Responses;
using PCLStorage;
using LORRERA.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using LORRERA.Custom_Elements.Permissions;
using FFImageLoading;
using Newtonsoft.Json;
using SkiaSharp;
using Xamvvm;
using LORRERA.PageModels;

namespace LORRERA
{
    public partial class AppData : ReactiveObject
    {
        /// <summary>
        /// Collects the ToProperty subscriptions made in the constructor that call DisposeWith, so
        /// they can be released together.
        /// </summary>
        private CompositeDisposable Bag { get; }

        AvailableTab _CurrentTab;
        public AvailableTab CurrentTab
        {
            get { return _CurrentTab; }
            set { this.RaiseAndSetIfChanged(ref _CurrentTab, value); }
        }

        /// <summary>
        /// Starts with null and replays the latest user to each new subscriber, so a page that
        /// subscribes late still receives the current user.
        /// </summary>
        private readonly BehaviorSubject<PrestadorTecnico> _CurrentUserBehavior = new BehaviorSubject<PrestadorTecnico>(null);


        /// <summary>
        /// Delivers user changes on the main thread, so subscribers can touch UI-bound state
        /// directly.
        /// </summary>
        public IObservable<PrestadorTecnico> CurrentUserObservable => _CurrentUserBehavior.ObserveOn(RxApp.MainThreadScheduler).SubscribeOn(RxApp.MainThreadScheduler);

        PrestadorTecnico _CurrentUser;
        public PrestadorTecnico CurrentUser
        {
            get { return _CurrentUser; }
            set {
                // The save, the blocked-flag update and the subject push below run on every set,
                // even when RaiseAndSetIfChanged finds the value unchanged.
                this.RaiseAndSetIfChanged(ref _CurrentUser, value);

                // SaveCurrentUser is async void, so this setter returns before the file is
                // written, and any exception it throws does not reach the caller.
                SaveCurrentUser(value);
                // A null user (logoff) leaves the blocked flag at its last value.
                if (value != null)
                {
                    SetChamadoBloqueado(value.PrestadorAusente);
                }

                // Pushed last, so subscribers to CurrentUserObservable see a user that has already
                // been saved and whose blocked flag has already been queued.
                _CurrentUserBehavior.OnNext(value);
            }
        }
        public IList<VisitaPrestador> AllItems { get; set; } = new List<VisitaPrestador>();


        VisitaPrestador _VisitaEmEdicao;
        public VisitaPrestador VisitaEmEdicao
        {
            get { return _VisitaEmEdicao; }
            set { this.RaiseAndSetIfChanged(ref _VisitaEmEdicao, value); }
        }

        /// <summary>
        /// Fed by isAdminObservable, which skips null users. Before the first user arrives it reads
        /// false, and after logoff it keeps the last user's value.
        /// </summary>
        ObservableAsPropertyHelper<bool> _IsAdmin;
        public bool IsAdmin => _IsAdmin.Value;
        public bool HasGroupedTaskDone { get; set; } = false;

        MultiPage<Page> _TabController;
        public MultiPage<Page> TabController
        {
            get { return _TabController; }
            set { this.RaiseAndSetIfChanged(ref _TabController, value); }
        }

        bool _MenuVisible;
        public bool MenuVisible
        {
            get { return _MenuVisible; }
            // Every change to the menu, open or closed, also hides the config box.
            set { this.RaiseAndSetIfChanged(ref _MenuVisible, value); BoxConfigInvisible = true; }
        }

        string _NotificationText;
        public string NotificationText
        {
            get { return _NotificationText; }
            set { this.RaiseAndSetIfChanged(ref _NotificationText, value); }
        }

        NotificacaoData _NotificationData;
        public NotificacaoData NotificationData
        {
            get { return _NotificationData; }
            set { this.RaiseAndSetIfChanged(ref _NotificationData, value); }
        }

        public Models.Stats CurrentStats { get; } = new Models.Stats();

        int _NotificationTotalPending;
        public int NotificationTotalPending
        {
            get { return _NotificationTotalPending; }
            set { this.RaiseAndSetIfChanged(ref _NotificationTotalPending, value); }
        }

        /// <summary>
        /// Starts as false. SetChamadoBloqueado is the only place that pushes into it; the
        /// ChamadoBloqueado property follows it through the subscription in the constructor.
        /// </summary>
        private readonly BehaviorSubject<bool> _ChamadoBloqueadoBehavior = new BehaviorSubject<bool>(false);
        public IObservable<bool> ChamadoBloqueadoObservable => _ChamadoBloqueadoBehavior.ObserveOn(RxApp.MainThreadScheduler).SubscribeOn(RxApp.MainThreadScheduler);

        /// <summary>
        /// Updated from _ChamadoBloqueadoBehavior on the main thread scheduler, so right after
        /// SetChamadoBloqueado it can still hold the old value.
        /// </summary>
        bool _ChamadoBloqueado;
        public bool ChamadoBloqueado
        {
            get { return _ChamadoBloqueado; }
            set { this.RaiseAndSetIfChanged(ref _ChamadoBloqueado, value); }
        }
        /// <summary>
        /// Does not set ChamadoBloqueado directly. The value reaches the property through the
        /// observable, so binding changes always happen on the main thread.
        /// </summary>
        public void SetChamadoBloqueado(bool bloqueado)
        {
            _ChamadoBloqueadoBehavior.OnNext(bloqueado);
        }

        public AppData()
        {
            Bag = new CompositeDisposable();
            // Set when AppData is constructed, so Akavache caches opened later use this
            // application name.
            Akavache.BlobCache.ApplicationName = "LORRERA";

            // This subscription keeps ChamadoBloqueado equal to the latest value pushed into
            // _ChamadoBloqueadoBehavior.
            ChamadoBloqueadoObservable.Subscribe(x => ChamadoBloqueado = x);

            // Each of the four tab commands is enabled only while TabController is non-null. Each
            // logs an analytics event, marks only its own tab image as selected, moves the page
            // and records CurrentTab.
            OpenStartTabCommand = ReactiveCommand.Create(() =>
            {
                AnalyticsService.GetService().LogEvent("home_view");
                Tab1Image = "toolbar_selected_1";
                Tab2Image = "toolbar_unselected_2";
                Tab3Image = "toolbar_unselected_3";
                Tab4Image = "toolbar_unselected_4";
                // For a non-admin, SwitchToTab clamps indexes 2 and 3 to 1. The images and
                // CurrentTab are set for the requested tab either way.
                SwitchToTab(0);
                CurrentTab = AvailableTab.Home;
            }, this.WhenAnyValue(x => x.TabController).Select(x => x != null));

            OpenDistributeTabCommand = ReactiveCommand.Create(() =>
            {
                AnalyticsService.GetService().LogEvent("distribuir_view");
                Tab1Image = "toolbar_unselected_1";
                Tab2Image = "toolbar_selected_2";
                Tab3Image = "toolbar_unselected_3";
                Tab4Image = "toolbar_unselected_4";
                SwitchToTab(1);
                CurrentTab = AvailableTab.Distribuir;
            }, this.WhenAnyValue(x => x.TabController).Select(x => x != null));

            OpenPeopleTabCommand = ReactiveCommand.Create(() =>
            {
                AnalyticsService.GetService().LogEvent("tecnicos_view");
                Tab1Image = "toolbar_unselected_1";
                Tab2Image = "toolbar_unselected_2";
                Tab3Image = "toolbar_selected_3";
                Tab4Image = "toolbar_unselected_4";
                SwitchToTab(2);
                CurrentTab = AvailableTab.Tecnicos;
            }, this.WhenAnyValue(x => x.TabController).Select(x => x != null));

            OpenIssuesTabCommand = ReactiveCommand.Create(() =>
            {
                AnalyticsService.GetService().LogEvent("chamados_view");
                Tab1Image = "toolbar_unselected_1";
                Tab2Image = "toolbar_unselected_2";
                Tab3Image = "toolbar_unselected_3";
                Tab4Image = "toolbar_selected_4";
                SwitchToTab(3);
                CurrentTab = AvailableTab.Chamados;
            }, this.WhenAnyValue(x => x.TabController).Select(x => x != null));

            // Opens the platform dialer through a tel: URI built from the static CentralTelephone.
            CallCentralCommand = new Command(() =>
            {
                AnalyticsService.GetService().LogEvent("central_view");
                Launcher.OpenAsync(new Uri("tel://" + CentralTelephone));
            });

            // Toggles the menu through the MenuVisible setter, which also hides the config box.
            ToggleMenuCommand = new Command(() =>
            {
                MenuVisible = !MenuVisible;
                AnalyticsService.GetService().LogEvent("menu_toggle");
            });

            // Each menu label pairs a glyph from the icon font with a bold caption in the same
            // colour and size. Only the exit label is red.
            TextEditarDados = LabelWithImage("\uF040", "EDITAR DADOS", Color.White, 14);
            TextAlterarSenha = LabelWithImage("\uF023", "ALTERAR SENHA", Color.White, 14);
            TextConfiguracoes = LabelWithImage("\uF013", "CONFIGURAÇÕES", Color.White, 14);
            TextNotificationList = LabelWithImage("\uF0F3", "NOTIFICAÇÕES", Color.White, 14);
            TextChat = LabelWithImage("\uF0E6", "CHAT", Color.White, 14);
            TextSair = LabelWithImage("\uF08B", "SAIR", Color.Red, 14);

            // Null users are filtered out, so logging off does not turn the admin flag off. A user
            // is admin only when ID_PERFIL_TECNICO is exactly the string "1".
            IObservable<bool> isAdminObservable = this.WhenAnyValue(x => x.CurrentUser)
                .Where(x => x != null)
                .Select(x => x.ID_PERFIL_TECNICO == "1");

            // Badges are shown whenever their text is not null, empty or whitespace. For example,
            // "3" shows the badge and " " hides it.
            this.WhenAnyValue(x => x.Tab1Badge)
                .Select(x => !string.IsNullOrWhiteSpace(x))
                .ToProperty(this, x => x.Tab1BadgeVisibility, out _Tab1BadgeVisibility)
                .DisposeWith(Bag);

            // Kept as a separate observable because the Tab2 badge rule below uses it as well.
            IObservable<bool> emergencialObservable = this.WhenAnyValue(x => x.EmergencialBadge)
                .Select(x => !string.IsNullOrWhiteSpace(x));

            emergencialObservable
                .ToProperty(this, x => x.EmergencialBadgeVisibility, out _EmergencialBadgeVisibility)
                .DisposeWith(Bag);

            // Tab2 badge shows only when its text is non-blank, the user is admin and the
            // emergency badge is blank. For example, "2" for an admin with EmergencialBadge ""
            // gives true, and with EmergencialBadge "1" gives false. CombineLatest emits nothing
            // until a non-null user has been seen, so the value stays false until then.
            this.WhenAnyValue(x => x.Tab2Badge)
                .Select(x => !string.IsNullOrWhiteSpace(x))
                .CombineLatest(isAdminObservable, (a, b) => a && b)
                .CombineLatest(emergencialObservable, (a, b) => a && !b)
                .ToProperty(this, x => x.Tab2BadgeVisibility, out _Tab2BadgeVisibility)
                .DisposeWith(Bag);

            // Tab3 badge needs non-blank text and an admin user. Like Tab2, it stays false until
            // the first non-null user arrives.
            this.WhenAnyValue(x => x.Tab3Badge)
                .Select(x => !string.IsNullOrWhiteSpace(x))
                .CombineLatest(isAdminObservable, (a, b) => a && b)
                .ToProperty(this, x => x.Tab3BadgeVisibility, out _Tab3BadgeVisibility)
                .DisposeWith(Bag);

            this.WhenAnyValue(x => x.Tab4Badge)
                .Select(x => !string.IsNullOrWhiteSpace(x))
                .ToProperty(this, x => x.Tab4BadgeVisibility, out _Tab4BadgeVisibility)
                .DisposeWith(Bag);

            // Created after the badge pipelines. Its ToProperty subscription is separate from
            // theirs, which use isAdminObservable directly.
            isAdminObservable
                .ToProperty(this, x => x.IsAdmin, out _IsAdmin)
                .DisposeWith(Bag);

            // A user counts as working exactly while CurrentStats has a ChamadoEmAndamento.
            CurrentStats.WhenAnyValue(x => x.ChamadoEmAndamento)
                .Select(visita => visita != null)
                .ToProperty(this, x => x.IsUserWorking, out _IsUserWorking)
                .DisposeWith(Bag);

            // Flips the flag, writes it to Settings so it survives restarts, and logs the new
            // value as "1" or "0".
            ToggleCheckboxWiFiCommand = new Command(() =>
            {
                UploadPhotosOnlyOnWiFi = !UploadPhotosOnlyOnWiFi;
                Settings.UploadPhotosOnlyOnWiFi = UploadPhotosOnlyOnWiFi;
                AnalyticsService.GetService().LogEvent("wifi_upload_change", new Dictionary<string, string>
                {
                    { "new_value", UploadPhotosOnlyOnWiFi ? "1" : "0" }
                });
            });
            // Loads the persisted choice, after the command is created and before the icon
            // pipeline below reads it.
            UploadPhotosOnlyOnWiFi = Settings.UploadPhotosOnlyOnWiFi;

            // Maps the flag to the checked or unchecked checkbox image file.
            this.WhenAnyValue(x => x.UploadPhotosOnlyOnWiFi)
                .Select(x => x ? "ic_check_box_black_24dp.png" : "ic_check_box_outline_blank_black_24dp.png")
                .ToProperty(this, x => x.ImageCheckboxWiFi, out _ImageCheckboxWiFi);

            // Shows the sync log before starting, so the panel is visible while ForceSync runs.
            // The command's task is the one ForceSync returns.
            ForceSyncCommand = ReactiveCommand.CreateFromTask(() =>
            {
                ShowSyncLog = true;
                return (Application.Current as App)?.CurrentSyncManaer.ForceSync();
            });

            // Starts an API login at construction when Settings.Token is empty.
            if (Settings.Token == string.Empty)
            {
                WebService.LoginInAPI();
            }

            // Empties the log text and hides its panel together.
            ClearSyncLogCommand = ReactiveCommand.Create(() =>
            {
                SyncLog = "";
                ShowSyncLog = false;
            });

            // Closes the open menu, or opens a closed one, by toggling, then opens the system
            // settings page for this app.
            PermissionButtonCommand = ReactiveCommand.Create(() =>
            {
                MenuVisible = !MenuVisible;
                AppInfo.ShowSettingsUI();
            });

            // Registers push-notification handlers by type key. Each handler reads Data from the
            // running App rather than this instance, and then goes through the matching Open...At
            // method.
            NotificationOpened.FunctionalyAdd("visita", typeof(DistributePage), async (s, e) =>
            {
                (Application.Current as App).Data.OpenIssueDetailAtVisitaTakiID(e.VisitaTakiID);
            }, false);

            NotificationOpened.FunctionalyAdd("distribuicao", typeof(DistributePage), (s, e) =>
            {
                var data = (Application.Current as App).Data;
                // A notification without a date opens the distribution tab at the current date and
                // time.
                data.OpenDistributePageAtDate(e.Date ?? DateTime.Now);
            }, false);

            // An "agendamento" notification opens the issues tab at its date, or at the current
            // date and time when it has none.
            NotificationOpened.FunctionalyAdd("agendamento", typeof(DistributePage), (s, e) =>
            {
                var data = (Application.Current as App).Data;
                data.OpenIssuesPageAtDate(e.Date ?? DateTime.Now);
            }, false);
        }

        /// <summary>
        /// Always overwrites current_user.json with the serialized user. A null user is written as
        /// JSON null, removed from the cache and logged as logoff. A non-null user is cached and
        /// logged as login.
        /// </summary>
        async void SaveCurrentUser(PrestadorTecnico value)
        {
            AnalyticsService.GetService().LogEvent("save_current_user");

            // ReplaceExisting makes each save replace the previous file instead of failing when
            // the file is already there.
            var file = await PCLStorage.FileSystem.Current.LocalStorage.CreateFileAsync("current_user.json", PCLStorage.CreationCollisionOption.ReplaceExisting);
            await file.WriteAllTextAsync(JsonConvert.SerializeObject(value));

            // The logoff path returns before the login analytics and SetUserId.
            if (value == null)
            {
                CacheManager.RemoveCurrentUserFromCache();
                AnalyticsService.GetService().LogEvent("logoff");
                return;
            }else
                Logger.Cpf(value.NR_CPF);
            


            // Runs only for a non-null user, after the CPF is passed to Logger.
            CacheManager.CacheCurrentUser(value);
            AnalyticsService.GetService().LogEvent("login");
            // The analytics user ID is set only when ID_PRESTADOR_TECNICO is present. Otherwise
            // the previous ID is left as it is.
            if (value != null && value.ID_PRESTADOR_TECNICO != null)
            {
                AnalyticsService.GetService().SetUserId(value.ID_PRESTADOR_TECNICO);
            }
        }

        /// <summary>
        /// Reads the user back from CacheManager, not from current_user.json.
        /// </summary>
        async Task<PrestadorTecnico> LoadSavedUser()
        {
            return await CacheManager.GetCurrentUser();
        }

        /// <summary>
        /// Moves TabController to a page index and makes only that page visible.
        /// TabController.Children must hold at least tabNum + 1 pages.
        /// </summary>
        void SwitchToTab(int tabNum)
        {
            // The clamp is applied before the null check. For example, a non-admin asking for 3 is
            // sent to 1, while an admin asking for 3 stays at 3.
            if (!IsAdmin && tabNum > 1)
            {
                tabNum = 1;
            }

            // Without a TabController there is nothing to switch. The tab commands are also
            // disabled in that state.
            if (TabController == null)
                return;

            // Posted to the main thread, so the page change happens after the calling command has
            // already set CurrentTab.
            Device.BeginInvokeOnMainThread(() =>
            {
                TabController.CurrentPage = TabController.Children[tabNum];
                // Hides every child except the current one, so pages that are not selected are not
                // shown.
                foreach (Page page in TabController.Children)
                    page.IsVisible = page.Equals(TabController.CurrentPage);
                // Forces a layout pass so the visibility changes take effect at once.
                TabController.ForceLayout();
            });
        }

        ICommand _OpenStartTabCommand;
        public ICommand OpenStartTabCommand
        {
            get { return _OpenStartTabCommand; }
            private set { this.RaiseAndSetIfChanged(ref _OpenStartTabCommand, value); }
        }

        ICommand _OpenDistributeTabCommand;
        public ICommand OpenDistributeTabCommand
        {
            get { return _OpenDistributeTabCommand; }
            private set { this.RaiseAndSetIfChanged(ref _OpenDistributeTabCommand, value); }
        }

        ICommand _OpenPeopleTabCommand;
        public ICommand OpenPeopleTabCommand
        {
            get { return _OpenPeopleTabCommand; }
            private set { this.RaiseAndSetIfChanged(ref _OpenPeopleTabCommand, value); }
        }

        ICommand _OpenIssuesTabCommand;
        public ICommand OpenIssuesTabCommand
        {
            get { return _OpenIssuesTabCommand; }
            private set { this.RaiseAndSetIfChanged(ref _OpenIssuesTabCommand, value); }
        }

        ICommand _ToggleMenuCommand;
        public ICommand ToggleMenuCommand
        {
            get { return _ToggleMenuCommand; }
            private set { this.RaiseAndSetIfChanged(ref _ToggleMenuCommand, value); }
        }

        public static string CentralTelephone = "08000000000";
        ICommand _CallCentralCommand;
        public ICommand CallCentralCommand
        {
            get { return _CallCentralCommand; }
            private set { this.RaiseAndSetIfChanged(ref _CallCentralCommand, value); }
        }

        /// <summary>
        /// The initial images match the Home tab being selected. ResetTab restores this same state.
        /// </summary>
        string _Tab1Image = "toolbar_selected_1";
        public string Tab1Image
        {
            get { return _Tab1Image; }
            private set { this.RaiseAndSetIfChanged(ref _Tab1Image, value); }
        }

        string _Tab2Image = "toolbar_unselected_2";
        public string Tab2Image
        {
            get { return _Tab2Image; }
            private set { this.RaiseAndSetIfChanged(ref _Tab2Image, value); }
        }

        string _Tab3Image = "toolbar_unselected_3";
        public string Tab3Image
        {
            get { return _Tab3Image; }
            private set { this.RaiseAndSetIfChanged(ref _Tab3Image, value); }
        }

        string _Tab4Image = "toolbar_unselected_4";
        public string Tab4Image
        {
            get { return _Tab4Image; }
            private set { this.RaiseAndSetIfChanged(ref _Tab4Image, value); }
        }

        FormattedString _TextEditarDados;
        public FormattedString TextEditarDados
        {
            get { return _TextEditarDados; }
            private set { this.RaiseAndSetIfChanged(ref _TextEditarDados, value); }
        }

        FormattedString _TextAlterarSenha;
        public FormattedString TextAlterarSenha
        {
            get { return _TextAlterarSenha; }
            private set { this.RaiseAndSetIfChanged(ref _TextAlterarSenha, value); }
        }

        FormattedString _TextConfiguracoes;
        public FormattedString TextConfiguracoes
        {
            get { return _TextConfiguracoes; }
            set { this.RaiseAndSetIfChanged(ref _TextConfiguracoes, value); }
        }

        FormattedString _TextNotificationList;
        public FormattedString TextNotificationList
        {
            get { return _TextNotificationList; }
            private set { this.RaiseAndSetIfChanged(ref _TextNotificationList, value); }
        }

        FormattedString _TextChat;
        public FormattedString TextChat
        {
            get { return _TextChat; }
            private set { this.RaiseAndSetIfChanged(ref _TextChat, value); }
        }

        FormattedString _TextSair;
        public FormattedString TextSair
        {
            get { return _TextSair; }
            private set { this.RaiseAndSetIfChanged(ref _TextSair, value); }
        }

        // Controle de página WebView do Chat
        IBasePage<ChatWebviewPageModel> _ChatPage;
        /// <summary>
        /// Built once on first read through the Xamvvm factory and then reused, so the chat WebView
        /// page keeps its state between visits. The factory must implement IBaseFactoryCaching, or
        /// the cast throws.
        /// </summary>
        public IBasePage<ChatWebviewPageModel> ChatPage
        {
            get
            {
                if (_ChatPage == null)
                    _ChatPage = ((IBaseFactoryCaching)XamvvmCore.CurrentFactory).GetPageAsNewInstance((ChatWebviewPageModel)null);
                return _ChatPage;
            }
        }

        /// <summary>
        /// Resets only the tab images to the Home-selected state. It does not move the page or
        /// change CurrentTab.
        /// </summary>
        internal void ResetTab()
        {
            Tab1Image = "toolbar_selected_1";
            Tab2Image = "toolbar_unselected_2";
            Tab3Image = "toolbar_unselected_3";
            Tab4Image = "toolbar_unselected_4";
        }

        /// <summary>
        /// The icon span uses the FontAwesome family. The name differs per platform: the Android
        /// asset path is "file#family", while iOS uses the family name. On other platforms the font
        /// family stays null and the default font is used.
        /// </summary>
        /// <summary>A visit status as the technician reads it; a lost visit reads as lost.</summary>
        public static string APIStatusToString(StatusMobile status, bool isPerda)
        {
            // A lost visit takes priority over any status. For example, SERVICO_INICIADO with
            // isPerda true returns "Visita perdida".
            if (isPerda) return "Visita perdida";
            switch (status)
            {
                case StatusMobile.A_CAMINHO: return "A caminho";
                case StatusMobile.SERVICO_INICIADO: return "Serviço iniciado";
                case StatusMobile.SERVICO_FINALIZADO: return "Serviço finalizado";
                case StatusMobile.EM_ESPERA_NO_CLIENTE: return "Aguardando o cliente";
                // Statuses without a case fall back to the enum member name.
                default: return status.ToString();
            }
        }

        /// <summary>
        /// Builds a FormattedString with an icon span and, when the caption is not empty, a caption
        /// span. Both use the given colour and size.
        /// </summary>
        public static FormattedString LabelWithImage(string image, string caption, Color color, int size = 14)
        {
            string fontFamily = null;
            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    fontFamily = "FontAwesome.otf#FontAwesome";
                    break;
                case Device.iOS:
                    fontFamily = "FontAwesome";
                    break;
            }

            var formattedString = new FormattedString();
            // The icon span is the only one given the icon font family. The caption uses the
            // default font.
            formattedString.Spans.Add(new Span
            {
                Text = string.Format("{0}", image),
                ForegroundColor = color,
                FontSize = size,
                FontFamily = fontFamily
            });
            // An empty caption produces an icon-only label.
            if (caption != "")
            {
                // Two leading spaces separate the caption from the icon. The caption is bold.
                formattedString.Spans.Add(new Span
                {
                    Text = string.Format("  " + caption),
                    ForegroundColor = color,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = size
                });
            }
            return formattedString;
        }

        string _Tab1Badge;
        string _Tab2Badge;
        string _Tab3Badge;
        string _Tab4Badge;
        string _EmergencialBadge;

        ObservableAsPropertyHelper<bool> _Tab1BadgeVisibility;
        ObservableAsPropertyHelper<bool> _Tab2BadgeVisibility;
        ObservableAsPropertyHelper<bool> _Tab3BadgeVisibility;
        ObservableAsPropertyHelper<bool> _Tab4BadgeVisibility;
        ObservableAsPropertyHelper<bool> _EmergencialBadgeVisibility;

        ObservableAsPropertyHelper<bool> _IsUserWorking;

        public string Tab1Badge
        {
            get { return _Tab1Badge; }
            set { this.RaiseAndSetIfChanged(ref _Tab1Badge, value); }
        }

        public string Tab2Badge
        {
            get { return _Tab2Badge; }
            set { this.RaiseAndSetIfChanged(ref _Tab2Badge, value); }
        }

        public string Tab3Badge
        {
            get { return _Tab3Badge; }
            set { this.RaiseAndSetIfChanged(ref _Tab3Badge, value); }
        }

        public string Tab4Badge
        {
            get { return _Tab4Badge; }
            set
            {
                // The value is stored and raised later on the main thread. A read right after
                // setting can still return the old badge, and Tab4BadgeVisibility updates after
                // that.
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.RaiseAndSetIfChanged(ref _Tab4Badge, value);
                });
            }
        }

        /// <summary>
        /// Set on the main thread like Tab4Badge. Its visibility also feeds the Tab2 rule, so a
        /// change here can hide or show the Tab2 badge.
        /// </summary>
        public string EmergencialBadge
        {
            get { return _EmergencialBadge; }
            set
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.RaiseAndSetIfChanged(ref _EmergencialBadge, value);
                });
            }
        }

        /// <summary>
        /// Each visibility is an ObservableAsPropertyHelper value kept in step by the pipelines in
        /// the constructor.
        /// </summary>
        public bool Tab1BadgeVisibility => _Tab1BadgeVisibility.Value;
        public bool Tab2BadgeVisibility => _Tab2BadgeVisibility.Value;
        public bool Tab3BadgeVisibility => _Tab3BadgeVisibility.Value;
        public bool Tab4BadgeVisibility => _Tab4BadgeVisibility.Value;
        public bool EmergencialBadgeVisibility => _EmergencialBadgeVisibility.Value;

        /// <summary>
        /// True while CurrentStats.ChamadoEmAndamento is non-null.
        /// </summary>
        public bool IsUserWorking => _IsUserWorking.Value;

        ICommand _OpenAtendimentoCommand;


        void OpenAtendimento()
        {
        }

        /// <summary>
        /// Starts hidden. Every MenuVisible change sets it back to true.
        /// </summary>
        bool _BoxConfigInvisible = true;
        public bool BoxConfigInvisible
        {
            get { return _BoxConfigInvisible; }
            set { this.RaiseAndSetIfChanged(ref _BoxConfigInvisible, value); }
        }

        /// <summary>
        /// Turned on by ForceSyncCommand and off by ClearSyncLogCommand.
        /// </summary>
        bool _ShowSyncLog = false;
        public bool ShowSyncLog
        {
            get { return _ShowSyncLog; }
            set { this.RaiseAndSetIfChanged(ref _ShowSyncLog, value); }
        }

        #region Location Permissions

        string _PermissionText1;
        string _PermissionText2;
        string _PermissionText3;
        string _PermissionText4;
        string _PermissionText5;

        /// <summary>
        /// The five permission texts are set on the main thread, so reads right after
        /// SetLocationConfigText can still return the previous texts.
        /// </summary>
        public string PermissionText1
        {
            get { return _PermissionText1; }
            set
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.RaiseAndSetIfChanged(ref _PermissionText1, value);
                });
            }
        }

        public string PermissionText2
        {
            get { return _PermissionText2; }
            set
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.RaiseAndSetIfChanged(ref _PermissionText2, value);
                });
            }
        }

        public string PermissionText3
        {
            get { return _PermissionText3; }
            set
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.RaiseAndSetIfChanged(ref _PermissionText3, value);
                });
            }
        }

        public string PermissionText4
        {
            get { return _PermissionText4; }
            set
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.RaiseAndSetIfChanged(ref _PermissionText4, value);
                });
            }
        }

        public string PermissionText5
        {
            get { return _PermissionText5; }
            set
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.RaiseAndSetIfChanged(ref _PermissionText5, value);
                });
            }
        }

        string _PermissionButtonText;
        bool _ShowPermissionButton;
        public PermissionsEnum Permission;



        /// <summary>
        /// Also posted to the main thread. ShowPermissionButton, by contrast, is set directly.
        /// </summary>
        public string PermissionButtonText
        {
            get { return _PermissionButtonText; }
            set
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.RaiseAndSetIfChanged(ref _PermissionButtonText, value);
                });
            }
        }

        public bool ShowPermissionButton
        {
            get { return _ShowPermissionButton; }
            set { this.RaiseAndSetIfChanged(ref _ShowPermissionButton, value); }
        }

        /// <summary>
        /// Assigned once in the constructor.
        /// </summary>
        public ICommand PermissionButtonCommand { get; }

        /// <summary>
        /// Maps the platform permission state into the texts. When LocationAlways is not granted,
        /// the result is Denied. When it is granted, the platform IGetPermissions service decides
        /// between NotPrecise and Granted.
        /// </summary>
        public async void VerifyPermissions()
        {
            // Any status other than Granted, such as Denied or Unknown, goes to the Denied branch.
            if (await Permissions.CheckStatusAsync<Permissions.LocationAlways>() is PermissionStatus.Granted)
            {
                // Resolved through DependencyService, so each platform must register an
                // IGetPermissions implementation.
                if (DependencyService.Get<IGetPermissions>().CheckPermissions() is PermissionsEnum.NotPrecise)
                {
                    SetLocationConfigText(PermissionsEnum.NotPrecise);
                }
                else
                {
                    SetLocationConfigText(PermissionsEnum.Granted);
                }
            }
            else
            {
                SetLocationConfigText(PermissionsEnum.Denied);
            }
        }

        /// <summary>
        /// Fills all five texts and the button state for a status. Statuses without a case leave
        /// everything as it was.
        /// </summary>
        public void SetLocationConfigText(PermissionsEnum status)
        {
            switch (status)
            {
                case PermissionsEnum.Denied:
                    PermissionText1 = "Permissão de localização incompleta. ";
                    PermissionText2 = "Por favor, ative a permissão de localização em 2ºplano";
                    PermissionText3 = " para o aplicativo ";
                    PermissionText4 = "funcionar corretamente.";
                    // PermissionText5 is cleared in every handled case.
                    PermissionText5 = "";
                    ShowPermissionButton = true;
                    PermissionButtonText = "Ativar Permissão de Localização.";
                    break;
                case PermissionsEnum.NotPrecise:
                    PermissionText1 = "Permissão de localização incompleta. ";
                    PermissionText2 = "Por favor, permita o aplicativo usar a sua localização em segundo plano";
                    PermissionText3 = " para o aplicativo acionar as funcionalidades de ";
                    PermissionText4 = "criação e acompanhamento de rota para os chamados.";
                    PermissionText5 = "";
                    ShowPermissionButton = true;
                    PermissionButtonText = "Ativar Permissão de Localização em 2º Plano.";
                    break;
                case PermissionsEnum.Granted:
                    PermissionText1 = "Permissão de localização ativada corretamente. Caso deseje alterar, acesse as configurações do dispositivo.";
                    PermissionText2 = "";
                    PermissionText3 = "";
                    PermissionText4 = "";
                    PermissionText5 = "";
                    // With permission granted, the button is hidden and its text cleared, so no
                    // action is offered.
                    ShowPermissionButton = false;
                    PermissionButtonText = "";
                    break;
            }
        }
        #endregion

        #region upload quality

        ICommand _ToggleCheckboxWiFiCommand;
        public ICommand ToggleCheckboxWiFiCommand
        {
            get { return _ToggleCheckboxWiFiCommand; }
            set { this.RaiseAndSetIfChanged(ref _ToggleCheckboxWiFiCommand, value); }
        }

        /// <summary>
        /// Loaded from Settings in the constructor. Changes go back to Settings only through
        /// ToggleCheckboxWiFiCommand.
        /// </summary>
        bool _UploadPhotosOnlyOnWiFi;

        public bool UploadPhotosOnlyOnWiFi
        {
            get { return _UploadPhotosOnlyOnWiFi; }
            set { this.RaiseAndSetIfChanged(ref _UploadPhotosOnlyOnWiFi, value); }
        }

        /// <summary>
        /// Holds the checkbox image name derived from UploadPhotosOnlyOnWiFi.
        /// </summary>
        ObservableAsPropertyHelper<string> _ImageCheckboxWiFi;

        public string ImageCheckboxWiFi
        {
            get { return _ImageCheckboxWiFi.Value; }
        }

        #endregion

        /// <summary>
        /// Broadcasts a date to DateEvents subscribers. A plain Subject is used, so a subscriber
        /// that joins later does not receive earlier dates.
        /// </summary>
        public void DateEventHappened(DateTime date)
        {
            _DateEvent.OnNext(date);
        }

        private Subject<DateTime> _DateEvent = new Subject<DateTime>();
        public IObservable<DateTime> DateEvents => _DateEvent;

        /// <summary>
        /// A Subject with no replay: only pages already subscribed receive the forced visit ID.
        /// </summary>
        private Subject<string> _ForcedOpenIssueDetail = new Subject<string>();
        public IObservable<string> OpenIssueDetailObservable => _ForcedOpenIssueDetail;
        /// <summary>
        /// Pushes the ID before switching tabs, so the issues page receives it before it becomes
        /// the current page.
        /// </summary>
        public void OpenIssueDetailAtVisitaTakiID(string ID_VISITA_TAKI)
        {
            _ForcedOpenIssueDetail.OnNext(ID_VISITA_TAKI);
            OpenIssuesTabCommand.Execute(null);
        }

        /// <summary>
        /// Subject through which OpenIssuesPageAtDate sends a date to pages that are already
        /// subscribed.
        /// </summary>
        private Subject<DateTime?> _ForcedOpenIssues = new Subject<DateTime?>();
        public IObservable<DateTime?> OpenIssuesDateObservable => _ForcedOpenIssues;
        /// <summary>
        /// Same order as OpenIssueDetailAtVisitaTakiID: the date first, then the tab switch.
        /// </summary>
        public void OpenIssuesPageAtDate(DateTime date)
        {
            _ForcedOpenIssues.OnNext(date);
            OpenIssuesTabCommand.Execute(null);
        }

        /// <summary>
        /// Subject through which OpenDistributePageAtDate sends a date to pages that are already
        /// subscribed.
        /// </summary>
        private Subject<DateTime?> _ForcedDistribution = new Subject<DateTime?>();
        public IObservable<DateTime?> DistributionDateObservable => _ForcedDistribution;
        /// <summary>
        /// Emits the date and then opens the distribution tab. For non-admins, that tab index 1 is
        /// also where the clamp in SwitchToTab lands.
        /// </summary>
        public void OpenDistributePageAtDate(DateTime date)
        {
            _ForcedDistribution.OnNext(date);
            OpenDistributeTabCommand.Execute(null);
        }

        GeolocatorUpdater _GeoUpdater;
        public GeolocatorUpdater GeoUpdater
        {
            get { return _GeoUpdater; }
            set { this.RaiseAndSetIfChanged(ref _GeoUpdater, value); }
        }

        /// <summary>
        /// Starts location tracking once per AppData. Later calls return immediately, even when
        /// they pass a different page.
        /// </summary>
        public async Task StartGeolocationManager(ContentPage page)
        {
            // GeoUpdater is assigned before the await below, so a second call made while the first
            // is still starting also returns here.
            if (GeoUpdater != null)
                return;

            GeoUpdater = new GeolocatorUpdater();
            // Subscribes before the updater starts, so the first position is not missed.
            GeoUpdater.PositionObservable.Subscribe(UpdateLocation);
            // The page is passed to the updater for its permission check before updates start.
            await GeoUpdater.CheckNativePermissionsAndStartUpdatingAsync(page);
        }

        private void UpdateLocation(Plugin.Geolocator.Abstractions.Position location)
        {
            if (location == null)
                return;

            // Updates are dropped while offline. They are also dropped
            // when no user is signed in, which is checked after reading the visit in progress;
            // that visit may be null.
            if (location != null && Service.CurrentConnectionState != ConnectionState.Offline)
            {
                // Read before the user check and passed on even when null. UpdateMap receives
                // whatever visit is in progress.
                var visita = CurrentStats.ChamadoEmAndamento;
                if (CurrentUser == null)
                    return;
                // Updates the map for the current visit first. The server update follows.
                TicketRequest.UpdateMap(visita, location, CurrentUser);
                // Sends the coordinates with the current user. The geofencing check runs inside
                // the subscription, once for each value the call emits, so it never runs before
                // the server call has produced a result.
                JSONServices.Current.AtualizarLocalizacaoTecnico(CurrentUser, location.Latitude, location.Longitude)
                    .Subscribe((x) =>
                    {
                        GeoFencingHelper.CheckGeoCodingEvents(location.Latitude, location.Longitude, this, Service);
                    });
            }
        }

        /// <summary>
        /// Created together with AppData and kept for its whole lifetime.
        /// </summary>
        public Connectivity.NetworkManager NetworkManager { get; } = new Connectivity.NetworkManager();

        /// <summary>
        /// Read from the running App on every access. It throws if Application.Current is not an
        /// App.
        /// </summary>
        public static WebService Service
        {
            get { return ((App)Application.Current).Service; }
        }
        /// <summary>
        /// Like Service, fetched from the App each time. The constructor uses it to register the
        /// notification handlers.
        /// </summary>
        public static NotificationOpened NotificationOpened
        {
            get { return ((App)Application.Current).NotificationOpened; }
        }

        /// <summary>
        /// Both sync commands are assigned once in the constructor.
        /// </summary>
        public ICommand ForceSyncCommand { get; }
        public ICommand ClearSyncLogCommand { get; }

        /// <summary>
        /// Cleared by ClearSyncLogCommand.
        /// </summary>
        private string _syncLog;
        public string SyncLog
        {
            get { return _syncLog; }
            set { this.RaiseAndSetIfChanged(ref _syncLog, value); }
        }

        /// <summary>
        /// A Subject with no replay, shared by IdsAvailable and RequestIdentifiers.
        /// </summary>
        private readonly Subject<OneSignalIdentifiers> Identifiers = new Subject<OneSignalIdentifiers>();

        public IObservable<OneSignalIdentifiers> OneSignalIdentifiersObservable => Identifiers;

        /// <summary>
        /// The callback OneSignal calls. It wraps the user ID and push token into one object and
        /// emits it to the current subscribers.
        /// </summary>
        public void IdsAvailable(string userId, string pushToken)
        {
            OneSignalIdentifiers identifiers = new OneSignalIdentifiers
            {
                PushToken = pushToken,
                UserID = userId
            };
            Identifiers.OnNext(identifiers);
        }

        /// <summary>
        /// Returns the subject at once and asks OneSignal for the IDs 250 ms later, so a caller
        /// that subscribes right away is listening before the callback fires. Each call registers
        /// the callback again.
        /// </summary>
        public IObservable<OneSignalIdentifiers> RequestIdentifiers()
        {
            // The delayed continuation is neither awaited nor observed, so this method never waits
            // for it.
            Task.Delay(250).ContinueWith(_ => 
            {
                Com.OneSignal.OneSignal.Current.IdsAvailable(IdsAvailable);
            });

            // Identifiers does not replay, so a subscriber that attaches after the IDs were
            // emitted does not receive them.
            return Identifiers;
        }
    }
}
