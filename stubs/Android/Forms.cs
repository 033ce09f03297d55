// Stand-in for Xamarin.Forms.Platform.Android (Forms.Init, FormsAppCompatActivity) and for what it gives
// Xamarin.Forms on a phone: Device.PlatformServices (UI thread, timers, hashes, the app's isolated store,
// named sizes), Device.Info, the system styles (ISystemResourcesProvider), a Ticker, and ReactiveUI's main
// thread scheduler. No renderer exists: pages are "platform-enabled" so DisplayAlert and friends reach the
// host, and the host sends Appearing/Disappearing (Android.Terminal.Host).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Terminal;
using Xamarin.Forms.Internals;

[assembly: Xamarin.Forms.Dependency(typeof(Xamarin.Forms.Platform.Android.ResourcesProvider))]

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }
        public static Activity Context { get; private set; }

        /// <summary>What Forms.Init does on Android, minus the renderers.</summary>
        public static void Init(Activity activity, Bundle bundle)
        {
            Context = activity;
            if (IsInitialized) return;
            Device.PlatformServices = new Platform.Android.AndroidPlatformServices();
            Device.Info = new Platform.Android.AndroidDeviceInfo();
            // The idiom is always Phone and the flow direction always left-to-right here, whereas
            // Xamarin.Forms on Android picks Tablet on wide screens and reads the layout direction
            // from the device's configuration.
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlowDirection(FlowDirection.LeftToRight);
            // Renderers, effects, CSS and the [assembly: Dependency] implementations of every loaded assembly.
            Registrar.RegisterAll(new Type[0]);
            ReactiveUI.RxApp.MainThreadScheduler = Host.Scheduler;
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    /// <summary>The activity that hosts a Forms Application; LoadApplication shows its MainPage.</summary>
    public class FormsAppCompatActivity : Activity
    {
        Application application;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            Host.Attach(this);
        }

        protected void LoadApplication(Application application)
        {
            this.application = application ?? throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
            Host.Load(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            application?.SendStart();
        }

        public override void OnBackPressed()
        {
            if (!Host.SendBack()) base.OnBackPressed();
        }
    }

    sealed class AndroidPlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !Host.IsMainThread;
        public string RuntimePlatform => Device.Android;
        /// <summary>
        /// Always Light in this stub; on Android, Xamarin.Forms reports Dark when the system's
        /// night mode is on.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public void BeginInvokeOnMainThread(Action action) => Host.Post(action);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Host.Post(() =>
            {
                if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan);
                else timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public Ticker CreateTicker() => new TerminalTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        // Android's sizes for Forms' named font sizes, in sp.
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Body: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(uri, cancellationToken).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return null;
                var copy = new MemoryStream();
                await response.Content.CopyToAsync(copy).ConfigureAwait(false);
                copy.Position = 0;
                return copy;
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => new DataFolderStore();

        /// <summary>
        /// Only prints the address, where Android would hand the URI to another app through an
        /// intent.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine($"[launcher] open {uri}");

        // No native views: nothing has a size of its own.
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(0, 0));

        public void QuitApplication() => Host.Quit();
    }

    sealed class AndroidDeviceInfo : DeviceInfo
    {
        // A 1080x1920 phone at 3x.
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    /// <summary>Animations have no screen to play on: as on a phone with animations turned off, they jump to their end.</summary>
    sealed class TerminalTicker : Ticker
    {
        Timer timer;
        public override bool SystemEnabled => false;
        protected override void EnableTimer() =>
            timer = timer ?? new Timer(_ => Host.Post(() => SendSignals()), null, 16, 16);
        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    /// <summary>The device styles Forms looks up (Device.Styles), as Android's ResourcesProvider gives them.</summary>
    public sealed class ResourcesProvider : ISystemResourcesProvider
    {
        ResourceDictionary dictionary;

        public IResourceDictionary GetSystemResources()
        {
            if (dictionary != null) return dictionary;
            dictionary = new ResourceDictionary();
            void Add(string key, double size) =>
                dictionary[key] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = size } } };
            Add(Device.Styles.TitleStyleKey, 24);
            Add(Device.Styles.SubtitleStyleKey, 16);
            Add(Device.Styles.BodyStyleKey, 16);
            Add(Device.Styles.CaptionStyleKey, 12);
            Add(Device.Styles.ListItemTextStyleKey, 16);
            Add(Device.Styles.ListItemDetailTextStyleKey, 14);
            return dictionary;
        }
    }

    /// <summary>The app's isolated store: real files under &lt;data&gt;/isolated (LORRERA_DATA, else ~/.lorrera).</summary>
    sealed class DataFolderStore : IIsolatedStorageFile
    {
        static string Root
        {
            get
            {
                var data = Environment.GetEnvironmentVariable("LORRERA_DATA");
                if (string.IsNullOrEmpty(data))
                    data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lorrera");
                var root = Path.Combine(data, "isolated");
                Directory.CreateDirectory(root);
                return root;
            }
        }

        static string Full(string path) => Path.Combine(Root, path.TrimStart('/', '\\'));

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }
}
