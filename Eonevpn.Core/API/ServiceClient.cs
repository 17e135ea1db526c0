/*
 * Lists services, reads one service's details and checks whether a service is active, all over
 * authenticated ApiHttp calls. Keyword and subId are URL-escaped before they go into the query or
 * the path, so a null keyword becomes an empty keyword= parameter and a space becomes %20.
 */
using Eonevpn.Core.API.ApiModels;
using System;
using System.Threading.Tasks;

namespace Eonevpn.Core.API
{
    /// <summary>
    /// 서비스 목록, 상세, 다른 곳에서 사용 중인지 조회.
    /// </summary>
    public class ServiceClient : IDisposable
    {
        private readonly ApiHttp _api = new ApiHttp();

        public Task<ApiListResponse<Service>> FetchServices(int page, int size, string keyword, bool isLogoutOnFail = false)
            => _api.Get<ApiListResponse<Service>>(
                $"/api/services?page={page}&size={size}&keyword={Uri.EscapeDataString(keyword ?? string.Empty)}", isLogoutOnFail);

        /// <summary>
        /// Uri.EscapeDataString throws ArgumentNullException on a null subId, before any request is
        /// sent.
        /// </summary>
        public Task<ApiResponse<Service>> GetServiceDetail(string subId, bool isLogoutOnFail = false)
            => _api.Get<ApiResponse<Service>>($"/api/services/{Uri.EscapeDataString(subId)}", isLogoutOnFail);

        /// <summary>다른 세션이 이 서비스에 접속해 있으면 true.</summary>
        public async Task<bool> GetServiceActive(string subId)
            => (await _api.Get<ApiResponse<bool>>($"/api/services/{Uri.EscapeDataString(subId)}/active")).Data;

        public void Dispose() => _api.Dispose();
    }
}
