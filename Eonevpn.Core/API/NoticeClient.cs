/*
 * Fetches one page of notices with the stored token; page and size go into the query unchanged,
 * and isLogoutOnFail decides whether a failed renewal raises the logout event.
 */
using Eonevpn.Core.API.ApiModels;
using System;
using System.Threading.Tasks;

namespace Eonevpn.Core.API
{
    /// <summary>
    /// 공지 목록 (최신순, 페이지 단위).
    /// </summary>
    public class NoticeClient : IDisposable
    {
        private readonly ApiHttp _api = new ApiHttp();

        public Task<ApiListResponse<Notice>> FetchNotices(int page, int size, bool isLogoutOnFail = false)
            => _api.Get<ApiListResponse<Notice>>($"/api/notices?page={page}&size={size}", isLogoutOnFail);

        public void Dispose() => _api.Dispose();
    }
}
