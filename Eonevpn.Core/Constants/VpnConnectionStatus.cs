/*
 * Statuses that VpnConnection stores in ConnectProgress and reports through OnStatusChanged during
 * connect, monitoring and disconnect.
 */
namespace Eonevpn.Core.Constants
{
    public enum VpnConnectionStatus
    {
        Connecting,
        ReConnecting,
        Connected,
        Disconnecting,
        Disconnected,
        NetworkError,
        Failed,
        Canceled,
        Canceling,
        ForceDisconnected,
        ServiceExpired
    }
}
