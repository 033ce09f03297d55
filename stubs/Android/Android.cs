// Stand-in for the Android API (Mono.Android) that an app head touches: Activity and its [Activity]
// attribute, Bundle, the configuration enums MainActivity names, ResourceIdManager (called by the generated
// Resource designer), and the launcher that starts the [Activity(MainLauncher = true)] class, as Android does
// when the app's icon is tapped. The activity's screen is the terminal (Android.Terminal.Host).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Android.OS
{
    /// <summary>The saved-state bag Android hands to OnCreate; a fresh start passes null, as here.</summary>
    public class Bundle
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void PutString(string key, string value) => values[key] = value;
        public string GetString(string key) => values.TryGetValue(key, out var v) ? v as string : null;
        public bool ContainsKey(string key) => values.ContainsKey(key);
    }
}

namespace Android.Runtime
{
    /// <summary>Android rewrites the designer's resource ids at start; there are no numeric ids here.</summary>
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
        public bool Conditional { get; set; }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Mcc = 1, Mnc = 2, Locale = 4, Touchscreen = 8, Keyboard = 16, KeyboardHidden = 32, Navigation = 64,
        Orientation = 128, ScreenLayout = 256, UiMode = 512, ScreenSize = 1024, SmallestScreenSize = 2048,
        Density = 4096, LayoutDirection = 8192, FontScale = 1073741824,
    }

    public enum ScreenOrientation { Unspecified = -1, Landscape = 0, Portrait = 1, User = 2, Behind = 3, Sensor = 4, Nosensor = 5, FullSensor = 10, Locked = 14 }

    public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
}

namespace Android.App
{
    using Android.Content.PM;
    using Android.OS;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string RoundIcon { get; set; }
        public string Theme { get; set; }
        public string Name { get; set; }
        public bool MainLauncher { get; set; }
        public bool Exported { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public LaunchMode LaunchMode { get; set; }
    }

    /// <summary>An Android activity: the host creates it and calls OnCreate on the UI thread.</summary>
    public class Activity
    {
        public string Title { get; set; }
        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        public virtual void OnBackPressed() => Finish();

        public virtual void Finish()
        {
            IsFinishing = true;
            Terminal.Host.ActivityFinished(this);
        }

        // The lifecycle calls the host makes, in Android's order.
        internal void PerformCreate(Bundle bundle) => OnCreate(bundle);
        internal void PerformStart() => OnStart();
        internal void PerformResume() => OnResume();
        internal void PerformPause() => OnPause();
        internal void PerformStop() => OnStop();
    }

    /// <summary>
    /// What Android does when the app's icon is tapped: start the activity marked
    /// [Activity(MainLauncher = true)] in the app (the entry assembly), then show it; here the display is the
    /// terminal and the touches are commands read from standard input.
    /// </summary>
    public static class Launcher
    {
        public static int Main(string[] args)
        {
            var app = Assembly.GetEntryAssembly();
            var main = app.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t)
                && t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            if (main == null)
            {
                Console.Error.WriteLine($"[launcher] {app.GetName().Name} has no [Activity(MainLauncher = true)] class");
                return 1;
            }
            return Terminal.Host.RunConsole(main, Console.In, Console.Out);
        }
    }
}
