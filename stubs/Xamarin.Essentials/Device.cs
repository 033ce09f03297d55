// Stand-in for Xamarin.Essentials' device calls (AppInfo, DeviceInfo, Launcher, Clipboard, Share,
// MainThread): the device is a physical Android 13 phone, and what would leave the app (settings
// screen, phone dialer, share sheet) is printed to the terminal instead.
using System;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class AppInfo
    {
        public static void ShowSettingsUI() => Console.WriteLine("[settings] app settings opened");
    }

    public enum DeviceType { Unknown, Physical, Virtual }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string name;
        DevicePlatform(string name) { this.name = name; }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");

        public bool Equals(DevicePlatform other) => name == other.name;
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name ?? "";
        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);
        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
        public static Version Version { get; } = new Version(13, 0);
        public static DeviceType DeviceType => DeviceType.Physical;
    }

    public static class Launcher
    {
        public static Task OpenAsync(string uri)
        {
            Console.WriteLine($"[launcher] open {uri}");
            return Task.CompletedTask;
        }

        public static Task OpenAsync(Uri uri) => OpenAsync(uri?.OriginalString);
    }

    public static class Clipboard
    {
        /// <summary>
        /// A field of this process stands in for the system clipboard: GetTextAsync gives the last
        /// value set here, or null before any.
        /// </summary>
        static string text;

        public static Task SetTextAsync(string value)
        {
            text = value;
            Console.WriteLine($"[clipboard] {value}");
            return Task.CompletedTask;
        }

        public static Task<string> GetTextAsync() => Task.FromResult(text);
    }

    public class ShareTextRequest
    {
        public string Title { get; set; }
        public string Uri { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            Console.WriteLine($"[share] {request?.Title}: {request?.Uri}");
            return Task.CompletedTask;
        }
    }

    public static class MainThread
    {
        /// <summary>Handed on to Xamarin.Forms' main thread; run at once when Forms has no platform services.</summary>
        public static void BeginInvokeOnMainThread(Action action)
        {
            // Unlike Xamarin.Essentials, which runs the action at once when already on the main
            // thread, this never checks the caller's thread and queues through Forms whenever
            // platform services exist.
            try { _ = Xamarin.Forms.Device.PlatformServices; }
            catch (InvalidOperationException) { action(); return; }
            if (Xamarin.Forms.Device.PlatformServices == null) { action(); return; }
            Xamarin.Forms.Device.BeginInvokeOnMainThread(action);
        }
    }
}
