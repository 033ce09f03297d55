// Stand-in for Plugin.Geolocator (the device's GPS; not served here): the position is
// LORRERA_POSITION="lat,lng" (default -23.5505,-46.6333, São Paulo), and the host moves the
// "device" with CrossGeolocator.SetPosition(lat, lng), which raises PositionChanged while listening.
using System;
using System.Globalization;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        static readonly MachineGeolocator current = new MachineGeolocator();
        public static IGeolocator Current => current;

        /// <summary>Host hook: the device is now at (latitude, longitude).</summary>
        public static void SetPosition(double latitude, double longitude) => current.MoveTo(latitude, longitude);
    }

    sealed class MachineGeolocator : IGeolocator
    {
        readonly object gate = new object();
        Position position;
        bool listening;

        public MachineGeolocator()
        {
            double lat = -23.5505, lng = -46.6333;
            var parts = (Environment.GetEnvironmentVariable("LORRERA_POSITION") ?? "").Split(',');
            if (parts.Length == 2
                && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var la)
                && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lo))
            {
                lat = la; lng = lo;
            }
            position = new Position(lat, lng) { Timestamp = DateTimeOffset.Now };
        }

        public double DesiredAccuracy { get; set; } = 100;
        public bool IsListening { get { lock (gate) return listening; } }
        public bool IsGeolocationEnabled => true;

        public event EventHandler<PositionEventArgs> PositionChanged;
        // This GPS never fails.
        public event EventHandler<PositionErrorEventArgs> PositionError { add { } remove { } }

        // A fresh copy each time, so callers cannot change the stored fix.
        Position Fix() { lock (gate) return new Position(position.Latitude, position.Longitude) { Timestamp = position.Timestamp }; }

        public Task<Position> GetLastKnownLocationAsync() => Task.FromResult(Fix());
        /// <summary>
        /// The timeout is ignored and the stored fix comes back at once, unlike the real plugin,
        /// which waits for the device.
        /// </summary>
        public Task<Position> GetPositionAsync(TimeSpan? timeout = null) => Task.FromResult(Fix());

        /// <summary>
        /// Every argument is ignored, and PositionChanged fires only from SetPosition; the real
        /// plugin raises it from the device, throttled by minimumTime and minimumDistance.
        /// </summary>
        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, ListenerSettings listenerSettings = null)
        {
            lock (gate) listening = true;
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            lock (gate) listening = false;
            return Task.FromResult(true);
        }

        internal void MoveTo(double latitude, double longitude)
        {
            bool raise;
            lock (gate)
            {
                position = new Position(latitude, longitude) { Timestamp = DateTimeOffset.Now };
                raise = listening;
            }
            if (raise) PositionChanged?.Invoke(this, new PositionEventArgs(Fix()));
        }
    }
}
