using Eonevpn.Core.Constants;
using Eonevpn.Core.Models;
using System;
using System.Threading.Tasks;

namespace Eonevpn.Core.Services
{
    // SKELETON: issue 5 fills this in.
    public class VpnConnection
    {
        public static VpnConnection Instance { get; private set; }
        public static void Initialize(string name) => throw new NotImplementedException();

        public event EventHandler<(VpnConnectionStatus, VpnSessionContext)> OnStatusChanged;
        public bool IsConnected { get; private set; }
        public VpnSessionContext Session { get; private set; }
        public VpnConnectionStatus ConnectProgress { get; private set; } = VpnConnectionStatus.Disconnected;
        public DateTime? LastConnectTime { get; private set; }

        public Task<bool> ConnectAsync(VPNProtocol protocol, string subId, SrvTypeCode srvType) => throw new NotImplementedException();
        public Task<bool> DisconnectAsync() => throw new NotImplementedException();
    }
}
