/*
 * Wraps the cross-platform geolocator plugin as a reactive object. StartCommand checks
 * location-when-in-use permission and requests it if needed, then starts listening. Each reported
 * position is pushed to PositionObservable. IsCollectingData decides which command may run: Start
 * runs only when the flag is false, and Stop only when it is true. Two Interactions let the UI
 * show a rationale before the permission request and react when permission ends up refused.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using ReactiveUI;

namespace LORRERA.ZalmeDex.Api
{
    public class Geolocator : ReactiveObject
    {
        private static void Log(string text)
        {
            Debug.WriteLine($"[GEOLOCATOR] {text}");
        }

        /// <summary>
        /// Exposed only as IObservable, so outside code can subscribe but cannot push positions.
        /// </summary>
        private readonly Subject<Position> _positionSubject = new Subject<Position>();
        public IObservable<Position> PositionObservable
        {
            get { return this._positionSubject; }
        }

        private bool _isCollectingData;
        public bool IsCollectingData
        {
            get { return _isCollectingData; }
            // RaiseAndSetIfChanged raises a notification only when the value changes; the
            // WhenAnyValue in the constructor listens for it.
            private set { this.RaiseAndSetIfChanged(ref _isCollectingData, value); }
        }

        public ReactiveCommand<Unit, Unit> StartCommand { get; }
        public ReactiveCommand<Unit, Unit> StopCommand { get; }

        /// <summary>
        /// One Interaction instance is kept, so a handler registered through this property
        /// is the instance that Start later handles.
        /// </summary>
        public Interaction<Unit, Unit> RequestPermissionInteraction { get; } = new Interaction<Unit, Unit>();
        /// <summary>
        /// Handled when the final permission status is neither Granted nor Unknown.
        /// </summary>
        public Interaction<Unit, Unit> NotEnoughPermissionsInteraction { get; } = new Interaction<Unit, Unit>();
        /// <summary>
        /// Previous published position, used for the distance check in the change handler.
        /// </summary>
        private Position _lastPosition;

        public Geolocator()
        {
            Log("Geolocator init");

            // canStart is the negation of canStop, so the two commands are never enabled at the
            // same time.
            var canStop = this.WhenAnyValue(xs => xs.IsCollectingData);
            var canStart = canStop.Select(xs => !xs);

            StartCommand = ReactiveCommand.CreateFromTask(Start, canStart, RxApp.MainThreadScheduler);
            StopCommand = ReactiveCommand.CreateFromTask(Stop, canStop, RxApp.MainThreadScheduler);
        }

        private async Task Start()
        {
            Log("Geolocator start");

            try
            {
                Log("Checking permissions");
                // Permission is requested only when this first check does not return Granted.
                PermissionStatus locPermissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.LocationWhenInUse);

                if (locPermissionStatus != PermissionStatus.Granted)
                {
                    Log("Permissions not granted, asking");

                    // The rationale interaction is awaited before the request, so its handler
                    // finishes before the system prompt appears.
                    bool shouldDisplayRational =  await CrossPermissions.Current.ShouldShowRequestPermissionRationaleAsync(Permission.LocationWhenInUse);
                    if (shouldDisplayRational)
                    {
                        await RequestPermissionInteraction.Handle(Unit.Default);
                    }

                    Log("Checking permissions");
                    var permStatus = await CrossPermissions.Current.RequestPermissionsAsync(Permission.LocationWhenInUse);
                    // If the result has no entry for this permission, the status from the first
                    // check is kept.
                    if (permStatus.ContainsKey(Permission.LocationWhenInUse))
                    {
                        locPermissionStatus = permStatus[Permission.LocationWhenInUse];
                    }
                    else
                    {
                        Log("Permission not given :(");
                    }
                }

                // An Unknown status neither starts collection nor raises the
                // not-enough-permissions interaction.
                if (locPermissionStatus == PermissionStatus.Granted)
                {
                    Log("GPS permission granted, about to start collecting data");
                    StartCollecting();
                }
                else if (locPermissionStatus != PermissionStatus.Unknown)
                {
                    Log("It seems user blocked us to access the GPS :(");
                    await NotEnoughPermissionsInteraction.Handle(Unit.Default);
                }
            }
            catch (Exception e)
            {
                // Exceptions, including those thrown by interaction handlers, are logged and
                // swallowed, so the command completes normally.
                Log($"Geolocator exception {e}");
            }
        }

        private async Task Stop()
        {
            Log("Stopping geolocator");
            await CrossGeolocator.Current.StopListeningAsync();
            IsCollectingData = false;
        }

        /// <summary>
        /// Start does not await this method. The flag is set to true before listening begins, and
        /// it stays true if StartListeningAsync throws, because that exception is ignored.
        /// </summary>
        private async void StartCollecting()
        {
            IsCollectingData = true;

            try
            {
                // Any existing listener is stopped first, so the settings below are the ones in
                // effect.
                if (CrossGeolocator.Current.IsListening)
                {
                    await CrossGeolocator.Current.StopListeningAsync();
                }

                // Updates are requested at least 30 seconds and 250 meters apart, without heading;
                // the deferral settings use the same values.
                await CrossGeolocator.Current.StartListeningAsync(TimeSpan.FromSeconds(30), 250, false, new ListenerSettings
                {
                    ActivityType = ActivityType.Other,

                    DeferralDistanceMeters = 250,
                    DeferralTime = TimeSpan.FromSeconds(30),

                    AllowBackgroundUpdates = true,

                    ListenForSignificantChanges = true,
                    PauseLocationUpdatesAutomatically = false
                });
            }
            catch (Exception)
            {
                // ignored
            }

            // Handlers are removed before being added, so repeated starts keep a single
            // subscription.
            CrossGeolocator.Current.PositionChanged -= Current_PositionChanged;
            CrossGeolocator.Current.PositionError -= Current_PositionError;
            CrossGeolocator.Current.PositionChanged += Current_PositionChanged;
            CrossGeolocator.Current.PositionError += Current_PositionError;
        }

        private void Current_PositionChanged(object sender, PositionEventArgs e)
        {
            Log("Position change");

            // This check only logs. The position is published whether or not it is close to the
            // last one.
            if (_lastPosition != null && GeolocatorUtils.CalculateDistance(e.Position, _lastPosition) < 0.1f)
            {
                Log("Too close from previous location (less than 50m)");
            }

            this._positionSubject.OnNext(e.Position);
            // Stored after publishing, so the next update is compared with this one.
            _lastPosition = e.Position;
        }

        private void Current_PositionError(object sender, PositionErrorEventArgs e)
        {
            Log("Error updating position");

            // Only an Unauthorized error stops listening. Stop is called without await and sets
            // IsCollectingData back to false.
            if (e.Error == GeolocationError.Unauthorized)
            {
                Stop();
            }
        }
    }
}
