/*
 * Wraps the VPN endpoints that VpnConnection uses. Access-info requests and connect reports are
 * POSTed with the protocol sent as its enum name, for example "IKEV2"; disconnect reports carry
 * only subId, and the service state is read with a GET. Every call is authenticated, and none of
 * them raises the logout event when renewal fails.
 */
using Eonevpn.Core.Constants;
using Eonevpn.Core.Models;
using System;
using System.Threading.Tasks;

namespace Eonevpn.Core.API
{
    /// <summary>
    /// VpnConnection이 쓰는 호출: 접속 정보, 접속/해제 보고, 서비스 상태.
    /// </summary>
    public class VpnClient : IDisposable
    {
        private readonly ApiHttp _api = new ApiHttp();

        /// <summary>Throws ServiceExpiredException for an ended or expired service; HttpRequestException when the server can't be reached.</summary>
        public async Task<AccessInfo> GetAccessInfo(string subId, VPNProtocol protocol)
        {
            try
            {
                return (await _api.Post<ApiResponse<AccessInfo>>("/api/vpn/access", new { subId, protocol = protocol.ToString() })).Data;
            }
            catch (ApiHttp.ApiError ex) when (ex.Code == "SERVICE_EXPIRED")
            {
                // Only the SERVICE_EXPIRED code is translated; other ApiErrors and network
                // exceptions pass through unchanged.
                throw new ServiceExpiredException(ex.Message);
            }
        }

        /// <summary>
        /// The response is parsed but discarded; only success or an exception matters to the
        /// caller.
        /// </summary>
        public Task ReportConnect(string subId, VPNProtocol protocol)
            => _api.Post<ApiResponse<bool>>("/api/vpn/connect", new { subId, protocol = protocol.ToString() });

        public Task ReportDisconnect(string subId)
            => _api.Post<ApiResponse<bool>>("/api/vpn/disconnect", new { subId });

        public async Task<VpnServiceState> GetServiceState(string subId)
            => (await _api.Get<ApiResponse<VpnServiceState>>($"/api/vpn/state/{Uri.EscapeDataString(subId)}")).Data;

        public void Dispose() => _api.Dispose();
    }
}
