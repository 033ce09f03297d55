using Plugin.Connectivity;

namespace LORRERA.Connectivity
{
    /// <summary>
    /// Follows the device's connectivity and keeps WebService.CurrentConnectionState in step with it.
    /// </summary>
    public class NetworkManager
    {
        bool _monitoring;

        public bool IsConnected => CrossConnectivity.Current.IsConnected;

        /// <param name="simulateNoInternet">Reports the connection as SIMULATED_NO_INTERNET while connected.</param>
        public void OpenConnectivityMonitoring(bool simulateNoInternet)
        {
            void update()
            {
                AppData.Service.UpdateConnectionState();
                if (simulateNoInternet && IsConnected)
                    AppData.Service.CurrentConnectionState = Services.ConnectionState.SIMULATED_NO_INTERNET;
            }
            update();
            if (_monitoring) return;
            _monitoring = true;
            CrossConnectivity.Current.ConnectivityChanged += (sender, args) => update();
        }
    }
}
