/*
 * Joins and leaves Wi-Fi networks and reports whether the current connection is metered.
 */
using System.Threading.Tasks;

namespace TelroVel.Interfaces
{
    public interface INetworkConfigurator
    {
        Task<bool> ConnectWifiNetwork(string ssid, string password);
        void DisconnectWiFiNetwork(string ssid = null);
        bool IsOnMeteredNetwork();
    }
}
