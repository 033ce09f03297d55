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
        static readonly (Microsoft.AspNetCore.Builder.WebApplication App, string BaseUrl) server = LorreraBackendStub.LorreraServer.StartAsync().GetAwaiter().GetResult();
        public static readonly string Api = server.BaseUrl;

        /// <summary>The backend stand-in's store, e.g. for the SMS token it printed (SmsToken).</summary>
        public static LorreraBackendStub.Backend Backend => LorreraBackendStub.LorreraServer.GetBackend(server.App);

        /// <summary>Starts MainActivity with a new, empty data folder (LORRERA_DATA), so nothing is stored yet.</summary>
        public static void StartFresh()
        {
            Environment.SetEnvironmentVariable("LORRERA_DATA", Directory.CreateTempSubdirectory("lorrera-").FullName);
            Restart();
        }

        /// <summary>Starts MainActivity again on the data the last run left, as when the phone reopens the app.</summary>
        public static void Restart()
        {
            Environment.SetEnvironmentVariable("LORRERA_API", Api);
            // The upload queue's database is a static opened once per process: reopen it in the new folder too.
            typeof(SyncManager).GetField("database", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            // So is JSONServices.Current, which would keep computing the home's figures for the first app's user.
            typeof(LORRERA.Services.JSONServices).GetField("_Current", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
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
