/*
 * Tracks device location with Plugin.Geolocator and publishes fixes through a Reactive subject
 * that PositionObservable exposes. CheckNativePermissionsAndStartUpdatingAsync checks location
 * permissions, showing warning popups only when a stored 24-hour stamp allows. When permission is
 * granted it calls StartCollecting. StartCollecting emits the last known fix and then starts a
 * continuous listener whose PositionChanged events pass through SetPosition, which drops repeated
 * timestamps. CurrentPositionCommand and the static GetCurrentPosition read the last known
 * location on demand, and exceptions are swallowed throughout.
 */
namespace LORRERA.API
{
    using System;
    using System.Threading.Tasks;
    using System.Windows.Input;
    using Xamarin.Essentials;
    using Custom_Elements.Permissions;
    using Xamarin.Forms;
    using Pages;
    using Plugin.Geolocator;
    using Plugin.Geolocator.Abstractions;
    using ReactiveUI;
    using Services.Responses;

    /// <summary>
    /// Classe com o método update.
    /// </summary>
    public class GeolocatorUpdater : ReactiveObject
    {
        /// <summary>
        /// Last position emitted by SetPosition; incoming fixes are compared against its Timestamp.
        /// </summary>
        Position last;

        public AppData AppData => (Application.Current as App).Data;

        static void Log(string text)
        {
        }

        public ICommand CurrentPositionCommand { get; }

        /// <summary>
        /// Read-only view of PositionSubject; values reach it only from CurrentPositionCommand and
        /// SetPosition.
        /// </summary>
        public IObservable<Position> PositionObservable => this.PositionSubject;

        private readonly System.Reactive.Subjects.Subject<Position> PositionSubject = new System.Reactive.Subjects.Subject<Position>();

        public GeolocatorUpdater()
        {
            // The VisitaPrestador argument is not read. The command pushes the last known
            // position, if any, straight to the subject without SetPosition's timestamp check, and
            // any exception is swallowed so the command never faults.
            this.CurrentPositionCommand = ReactiveCommand.CreateFromTask<VisitaPrestador>(async a =>
            {
                try
                {
                    var position = await CrossGeolocator.Current.GetLastKnownLocationAsync();
                    if (position != null)
                    {
                       this.PositionSubject.OnNext(position);
                    }
                }
                catch (Exception)
                {
                    // enforce that unhandled ex wonÂ´t appear ever
                }
            });
        }

        /// <summary>
        /// Starts collection when Always or WhenInUse is granted. Within 24 hours of the stored
        /// "permissions" stamp the silent branch runs; otherwise popups may be shown.
        /// </summary>
        public async Task CheckNativePermissionsAndStartUpdatingAsync(Xamarin.Forms.ContentPage page)
        {
            try
            {
                DateTime timepermissionCheck;
                bool doCheck = true;
                
                if (Preferences.ContainsKey("permissions"))
                {
                    timepermissionCheck = Preferences.Get("permissions", DateTime.Now);

                    // Absolute difference, so a stamp in the future also counts. A stamp 23 hours
                    // old skips the popups; one 25 hours old takes the full path. The stamp is
                    // written only when absent, so once it is over 24 hours old every call shows
                    // popups.
                    if (Math.Abs(timepermissionCheck.Subtract(DateTime.Now).TotalHours) <= 24)
                    {
                        doCheck = false;
                    }
                }
                else
                {
                    // First run: the stamp is written and doCheck stays true, so popups are shown.
                    Preferences.Set("permissions", DateTime.Now);
                }

                if (doCheck)
                {
                    var alwaysResult = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                    if (alwaysResult == PermissionStatus.Granted)
                    {
                        // With Always granted, the platform IGetPermissions service reports
                        // accuracy; NotPrecise adds a warning popup, but collection starts either
                        // way.
                        PermissionsEnum permissions = DependencyService.Get<IGetPermissions>().CheckPermissions();
                        if (permissions == PermissionsEnum.NotPrecise)
                        {
                            const bool ShowChangePermissionsButton = false;
                            await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new WarningLocationPopup(this, ShowChangePermissionsButton, permissions));
                        }

                        this.StartCollecting();
                        return;
                    }

                    // Reached when Always is not granted: collection starts if WhenInUse is
                    // granted, and the Denied popup below is pushed in both cases.
                    var whenInUseTask = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                    if (whenInUseTask == PermissionStatus.Granted)
                    {
                        this.StartCollecting();
                    }
                    const bool showChangePermissionsButtonB = false;
                    await Rg.Plugins.Popup.Services.PopupNavigation.Instance.PushAsync(new WarningLocationPopup(this, showChangePermissionsButtonB, PermissionsEnum.Denied));
                }
                else
                {
                    // Inside the 24-hour window the same checks run with no popup.
                    var alwaysResultA = await Permissions.CheckStatusAsync<Permissions.LocationAlways>();
                    if (alwaysResultA == PermissionStatus.Granted)
                    {
                        this.StartCollecting();
                        return;
                    }
                    var whenInUseTask2 = await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>();
                    if (whenInUseTask2 == PermissionStatus.Granted)
                    {
                        this.StartCollecting();
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// async void, so callers cannot await it; the last-known read and the listener start
        /// below are each wrapped in try/catch.
        /// </summary>
        public async void StartCollecting()
        {
            try
            {
                // This local shadows the field; only SetPosition updates the field.
                var last = await CrossGeolocator.Current.GetLastKnownLocationAsync();
                if (last != null)
                {
                    this.SetPosition(last);
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // Stopping first lets an already running listener restart with the settings below.
                if (CrossGeolocator.Current.IsListening)
                {
                    await CrossGeolocator.Current.StopListeningAsync();
                }

                // Updates are limited to at least 10 seconds and 100 meters apart, with heading
                // included and background and significant-change updates on.
                await CrossGeolocator.Current.StartListeningAsync(
                    TimeSpan.FromSeconds(10), 
                    100,
                    true, 
                    new ListenerSettings
                    {
                        ActivityType = ActivityType.AutomotiveNavigation,
                        AllowBackgroundUpdates = true,
                        DeferLocationUpdates = false,
                        DeferralDistanceMeters = 1,
                        DeferralTime = TimeSpan.FromSeconds(1),
                        ListenForSignificantChanges = true,
                        PauseLocationUpdatesAutomatically = false
                    });
            }
            catch (Exception)
            {
            }

            // Handlers are attached even if the listener start threw, and each call attaches them
            // once more.
            CrossGeolocator.Current.PositionChanged += this.Current_PositionChanged;
            CrossGeolocator.Current.PositionError += this.Current_PositionError;
        }

        void Current_PositionChanged(object sender, PositionEventArgs e)
        {
            this.SetPosition(e.Position);
        }

        /// <summary>
        /// Two fixes with the same timestamp emit once; the first fix always emits because last is
        /// null.
        /// </summary>
        void SetPosition(Position pos)
        {
            if (this.last == null || pos.Timestamp!=this.last.Timestamp)
            {
                this.PositionSubject.OnNext(pos);
                this.last = pos;
            }
        }

        void Current_PositionError(object sender, PositionErrorEventArgs e)
        {
        }

        /// <summary>
        /// Independent of the subject: returns (latitude, longitude) of the last known fix, or null
        /// when geolocation is off, no fix exists or the read throws.
        /// </summary>
        public static async Task<Tuple<double, double>> GetCurrentPosition() // necessÃ¡rio multithread
        {
            if (!CrossGeolocator.Current.IsGeolocationEnabled)
            {
                return null;
            }

            try
            {
                var location = await CrossGeolocator.Current.GetLastKnownLocationAsync(); // maybe null in more than one thread
                if (location != null)
                {
                    return Tuple.Create(location.Latitude, location.Longitude);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
