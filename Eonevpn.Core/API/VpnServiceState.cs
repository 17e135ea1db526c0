namespace Eonevpn.Core.API
{
    /// <summary>
    /// GET /api/vpn/state/{subId} 의 응답.
    /// </summary>
    public class VpnServiceState
    {
        /// <summary>The service has ended or expired.</summary>
        public bool Ended { get; set; }
        /// <summary>Some session holds the service connected.</summary>
        public bool Connected { get; set; }
        /// <summary>This client's session is the one that holds it.</summary>
        public bool Mine { get; set; }
    }
}
