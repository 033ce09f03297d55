/*
 * Connection kinds: offline, Wi-Fi, cellular and a simulated no-internet state.
 */
namespace LORRERA.Services {
    public enum ConnectionState {
        Offline, WiFi, Cellular, SIMULATED_NO_INTERNET
    }
}
