// Stand-in for Plugin.Connectivity (the phone's network state; not served here): the state is
// LORRERA_NETWORK = "wifi" (default), "cellular" or "offline", and the host changes it with
// CrossConnectivity.Set(state), which raises ConnectivityChanged.
using System;
using System.Collections.Generic;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    /// <summary>
    /// Only WiFi and Cellular exist here; the real plugin's ConnectionType also has Desktop, Wimax,
    /// Other and Bluetooth.
    /// </summary>
    public enum ConnectionType { WiFi, Cellular }

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public ConnectivityChangedEventArgs(bool isConnected) { IsConnected = isConnected; }
        public bool IsConnected { get; }
    }

    /// <summary>
    /// The real IConnectivity also has IsReachable, IsRemoteReachable, Bandwidths and a
    /// ConnectivityTypeChanged event, which are absent here.
    /// </summary>
    public interface IConnectivity
    {
        bool IsConnected { get; }
        IEnumerable<ConnectionType> ConnectionTypes { get; }
        event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        static readonly MachineConnectivity current = new MachineConnectivity(Environment.GetEnvironmentVariable("LORRERA_NETWORK"));
        public static IConnectivity Current => current;

        /// <summary>Host hook: "wifi", "cellular" or "offline" (anything else is an ArgumentException).</summary>
        public static void Set(string state) => current.Set(state);

        sealed class MachineConnectivity : IConnectivity
        {
            volatile ConnectionType[] types;

            public MachineConnectivity(string state)
            {
                types = string.IsNullOrWhiteSpace(state) ? Parse("wifi") : Parse(state);
            }

            static ConnectionType[] Parse(string state)
            {
                switch (state?.Trim().ToLowerInvariant())
                {
                    case "wifi": return new[] { ConnectionType.WiFi };
                    case "cellular": return new[] { ConnectionType.Cellular };
                    case "offline": return new ConnectionType[0];
                    default: throw new ArgumentException($"Unknown network state '{state}' (wifi, cellular or offline).", nameof(state));
                }
            }

            public bool IsConnected => types.Length > 0;
            public IEnumerable<ConnectionType> ConnectionTypes => types;
            public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

            public void Set(string state)
            {
                types = Parse(state);
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs(IsConnected));
            }
        }
    }
}
