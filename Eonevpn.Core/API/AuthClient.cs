/*
 * Posts the credentials without a bearer token and saves the returned access token, refresh token
 * and member type in one SecureSettings.Update, which also raises OnSettingsChanged.
 */
using Eonevpn.Core.Security;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Eonevpn.Core.API
{
    /// <summary>
    /// 로그인: 토큰과 회원 구분(main/sub)을 SecureSettings에 저장한다.
    /// 아이디/비밀번호가 틀리면 UnauthorizedAccessException.
    /// </summary>
    public class AuthClient : IDisposable
    {
        private readonly ApiHttp _api = new ApiHttp();

        public async Task Login(string userId, string password)
        {
            // With auth: false, a 401 here means the login was rejected; Read throws it as
            // UnauthorizedAccessException and no renewal is tried.
            var data = (await _api.Post<ApiResponse<JObject>>("/api/auth/login", new { userId, password }, auth: false)).Data;
            SecureSettings.Update(s =>
            {
                s.AccessToken = (string)data["accessToken"];
                s.RefreshToken = (string)data["refreshToken"];
                s.MemberType = (string)data["memberType"];
            });
        }

        public void Dispose() => _api.Dispose();
    }
}
