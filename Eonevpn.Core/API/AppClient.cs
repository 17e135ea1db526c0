using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Eonevpn.Core.API
{
    /// <summary>
    /// 업데이트 확인용 최신 앱 버전 조회 (로그인 불필요).
    /// </summary>
    public class AppClient : IDisposable
    {
        private readonly ApiHttp _api = new ApiHttp();

        public async Task<string> GetAppVersion()
            => (string)(await _api.Get<ApiResponse<JObject>>("/api/app/version", auth: false)).Data["version"];

        public void Dispose() => _api.Dispose();
    }
}
