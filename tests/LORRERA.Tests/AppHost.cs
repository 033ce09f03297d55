using System;
using System.IO;
using Android.Terminal;
using LORRERA.Droid;
using Xamarin.Forms;
using Xunit;

namespace LORRERA.Tests
{
    /// <summary>The app started as on a phone: MainActivity under the Android host stand-in (one app per process).</summary>
    public static class AppHost
    {
        public const string Collection = "Android host";

        /// <summary>The backend stand-in, started once on a free loopback port; the app is pointed at it.</summary>
        public static readonly string Api = LorreraBackendStub.LorreraServer.StartAsync().GetAwaiter().GetResult().BaseUrl;

        /// <summary>Starts MainActivity with a new, empty data folder (LORRERA_DATA), so nothing is stored yet.</summary>
        public static void StartFresh()
        {
            Environment.SetEnvironmentVariable("LORRERA_API", Api);
            Environment.SetEnvironmentVariable("LORRERA_DATA", Directory.CreateTempSubdirectory("lorrera-").FullName);
            Host.Start<MainActivity>();
        }

        public static LORRERA.Services.WebService Service => ((App)Application.Current).Service;

        /// <summary>The page the root shows: MainPage, or the page on top of its navigation stack.</summary>
        public static Page Root => Host.Invoke(() =>
            Application.Current.MainPage is NavigationPage n ? n.CurrentPage : Application.Current.MainPage);
    }

    [CollectionDefinition(AppHost.Collection, DisableParallelization = true)]
    public class AppHostCollection { }
}
