/*
 * Shared HTTP layer behind every API client. Send takes the base URL from
 * SecureSettings.Options.AdmURL, checks it against ApiClientOptions.AllowedHosts, attaches the
 * stored access token and sends once through SendOnce. On a 401 for an authenticated call it
 * disposes that response, gets a new token from Renew under a process-wide semaphore, and resends
 * once. Read turns each response into T or throws. Renew saves both new tokens through
 * SecureSettings.Update, so later calls and other ApiHttp instances read them from the same
 * settings file. SessionId is static, so every instance sends the same X-Session-Id for the life
 * of the process.
 */
using Eonevpn.Core.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Eonevpn.Core.API
{
    /// <summary>
    /// 모든 API 클라이언트가 함께 쓰는 HTTP 처리:
    /// 허용 주소 확인, X-Session-Id, Bearer 토큰, 401이면 refresh 토큰으로 한 번 갱신 후 재시도.
    /// </summary>
    internal sealed class ApiHttp : IDisposable
    {
        /// <summary>이 프로세스의 세션 ID (테스트에서 바꿀 수 있다).</summary>
        internal static string SessionId { get; set; } = Guid.NewGuid().ToString("N");

        // 여러 요청이 동시에 401을 받아도 갱신은 한 번에 하나씩
        private static readonly SemaphoreSlim _renewLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Used both for request bodies and for parsing responses; outgoing property names become
        /// camel case, so a RefreshToken property goes out as refreshToken.
        /// </summary>
        private static readonly JsonSerializerSettings _json = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        /// <summary>
        /// Each ApiHttp owns its own HttpClient with a 15-second timeout; a timed-out request
        /// surfaces as TaskCanceledException, which VpnConnection treats as a network error.
        /// </summary>
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// isLogoutOnFail matters only when renewal fails; auth false sends no token and turns off
        /// the 401 retry.
        /// </summary>
        public Task<T> Get<T>(string path, bool isLogoutOnFail = false, bool auth = true)
            => Send<T>(HttpMethod.Get, path, null, isLogoutOnFail, auth);

        public Task<T> Post<T>(string path, object body, bool isLogoutOnFail = false, bool auth = true)
            => Send<T>(HttpMethod.Post, path, body, isLogoutOnFail, auth);

        private async Task<T> Send<T>(HttpMethod method, string path, object body, bool isLogoutOnFail, bool auth)
        {
            // BaseUrl throws InvalidOperationException before any request is made if the
            // configured address is not allowed.
            var baseUrl = BaseUrl();
            // The token is captured before sending because Renew compares the stored token with it
            // to tell whether another request has already renewed.
            var token = auth ? SecureSettings.Load().AccessToken : null;
            var response = await SendOnce(method, baseUrl + path, body, token);

            // There is only one retry: if the resent request also gets 401, Read throws
            // UnauthorizedAccessException without renewing again.
            if (auth && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                response.Dispose();
                // Renew returns null when no refresh token is stored or the refresh call itself
                // answered 401.
                var renewed = await Renew(baseUrl, token);
                if (renewed == null)
                {
                    if (isLogoutOnFail)
                    {
                        // The event is raised before the throw so subscribers can return to login;
                        // the exception still reaches the caller.
                        AuthEvents.RaiseLogoutRequired();
                    }
                    throw new UnauthorizedAccessException("토큰 갱신 실패");
                }
                response = await SendOnce(method, baseUrl + path, body, renewed);
            }

            // The using disposes whichever response the variable holds at this point, the first
            // one or the retry.
            using (response)
            {
                return await Read<T>(response);
            }
        }

        /// <summary>새 access 토큰, 갱신이 거절되면 null.</summary>
        private async Task<string> Renew(string baseUrl, string usedToken)
        {
            // The semaphore is static, so renewals are serialized across all instances; a request
            // that was waiting then sees the token the previous holder stored.
            await _renewLock.WaitAsync();
            try
            {
                var settings = SecureSettings.Load();
                // Example: requests A and B both send token T and get 401; A renews to T2; B then
                // finds T2 != T and reuses it instead of spending the refresh token a second time.
                if (!string.IsNullOrEmpty(settings.AccessToken) && settings.AccessToken != usedToken)
                {
                    return settings.AccessToken; // 다른 요청이 이미 갱신했다
                }
                if (string.IsNullOrEmpty(settings.RefreshToken))
                {
                    return null;
                }

                JObject data;
                // The refresh call carries no bearer token and goes straight through SendOnce, so
                // a 401 here cannot recurse into Renew.
                using (var response = await SendOnce(HttpMethod.Post, baseUrl + "/api/auth/refresh",
                           new { refreshToken = settings.RefreshToken }, null))
                {
                    try
                    {
                        data = (await Read<ApiResponse<JObject>>(response)).Data;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Only a 401 counts as rejection; ApiError and network exceptions
                        // propagate out to Send's caller.
                        return null;
                    }
                }

                var access = (string)data["accessToken"];
                // Both tokens are replaced together in one locked write, so the saved pair always
                // comes from the same refresh response.
                SecureSettings.Update(s =>
                {
                    s.AccessToken = access;
                    s.RefreshToken = (string)data["refreshToken"];
                });
                return access;
            }
            finally
            {
                _renewLock.Release();
            }
        }

        private Task<HttpResponseMessage> SendOnce(HttpMethod method, string url, object body, string token)
        {
            // A new request message is built on every call because an HttpRequestMessage cannot be
            // sent twice; the retry in Send calls this again.
            var request = new HttpRequestMessage(method, url);
            request.Headers.Add("X-Session-Id", SessionId);
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            if (body != null)
            {
                // A null body sends no content; any other body is sent as UTF-8 JSON.
                request.Content = new StringContent(JsonConvert.SerializeObject(body, _json), Encoding.UTF8, "application/json");
            }
            return _http.SendAsync(request);
        }

        private static async Task<T> Read<T>(HttpResponseMessage response)
        {
            // The body is read in full before the status is checked, so the error branch can parse
            // it.
            var text = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<T>(text, _json);
            }

            JObject error = null;
            // An error body that is not JSON, such as an HTML page or empty text, is ignored and
            // the message falls back to the status line, for example "502 Bad Gateway".
            try { error = JObject.Parse(text); } catch (JsonException) { }
            var code = (string)error?["code"];
            var message = (string)error?["message"] ?? $"{(int)response.StatusCode} {response.ReasonPhrase}";

            // A 401 becomes UnauthorizedAccessException, which Send and Renew use to tell
            // rejection from other errors; any other status becomes ApiError carrying the server's
            // code, such as the SERVICE_EXPIRED code that VpnClient checks.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedAccessException(message);
            }
            throw new ApiError(response.StatusCode, code, message);
        }

        private static string BaseUrl()
        {
            var url = SecureSettings.Options?.AdmURL?.TrimEnd('/');
            if (url == null || !ApiClientOptions.AllowedHosts.Any(h => string.Equals(h.TrimEnd('/'), url, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidOperationException($"허용되지 않은 API 주소: {url}");
            }
            return url;
        }

        public void Dispose() => _http.Dispose();

        /// <summary>서버가 돌려준 오류 (상태 코드와 code).</summary>
        internal sealed class ApiError : HttpRequestException
        {
            /// <summary>
            /// ApiError derives from HttpRequestException, so code that catches
            /// HttpRequestException, like VpnConnection's network-error branch, also catches server
            /// errors.
            /// </summary>
            public ApiError(HttpStatusCode status, string code, string message) : base(message)
            {
                Status = status;
                Code = code;
            }

            public HttpStatusCode Status { get; }
            public string Code { get; }
        }
    }
}
