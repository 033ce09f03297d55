/*
 * Runs the shared Xamarin.Forms App as the launcher activity, kept in portrait, setting up Forms
 * before the App is created.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace LORRERA.Droid
{
    /// <summary>
    /// Listing ScreenSize and Orientation in ConfigurationChanges makes Android report those
    /// changes to the running activity instead of recreating it.
    /// </summary>
    [Activity(Label = "LORRERA", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = true,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation, ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            global::Xamarin.Forms.Forms.Init(this, bundle);
            LoadApplication(new App());
        }
    }
}
