// 벤더의 회원/VPN API 서버를 대신하는 스텁 (stand-in for the vendor's member/VPN API).
// data.json 의 회원, 서비스, 공지, 앱 버전을 읽고 127.0.0.1 에서 CONTRACT.md 의 엔드포인트에 답한다.
// 접속 정보의 서버 이름과 IP는 데이터일 뿐, 실제로 접속하지 않는다.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace ApiServer
{
    public sealed class StubApiServer : IDisposable
    {
        private static readonly JsonSerializerSettings _json = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _lock = new object();
        private readonly DataFile _data;
        private readonly Dictionary<string, Token> _accessTokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, Token> _refreshTokens = new Dictionary<string, Token>();
        private readonly Dictionary<string, string> _holders = new Dictionary<string, string>();   // subId -> 접속 중인 X-Session-Id
        private readonly Dictionary<string, string> _assignedIps = new Dictionary<string, string>(); // 유동 서비스에 배정한 IP
        private int _nextIp = 10;

        public StubApiServer(string dataFile, int port)
        {
            _data = JsonConvert.DeserializeObject<DataFile>(File.ReadAllText(dataFile));
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
        }

        public string BaseUrl { get; }

        /// <summary>access 토큰의 유효 시간 (refresh 토큰은 14일).</summary>
        public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromMinutes(30);

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; } // 멈춤
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose() => _listener.Close();

        private void Handle(HttpListenerContext context)
        {
            (int status, object body) reply;
            try
            {
                lock (_lock)
                {
                    reply = Route(context.Request);
                }
            }
            catch (Exception ex)
            {
                reply = Error(500, "SERVER_ERROR", ex.Message);
            }

            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply.body, _json));
            context.Response.StatusCode = reply.status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private (int, object) Route(HttpListenerRequest request)
        {
            var method = request.HttpMethod;
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var parts = path.Split('/'); // "", "api", ...
            var body = method == "POST" ? ReadBody(request) : new JObject();
            var session = request.Headers["X-Session-Id"] ?? string.Empty;

            if (method == "GET" && path == "/api/app/version")
            {
                return Ok(new { version = _data.AppVersion });
            }
            if (method == "POST" && path == "/api/auth/login")
            {
                var user = _data.Users.FirstOrDefault(u => u.UserId == (string)body["userId"] && u.Password == (string)body["password"]);
                if (user == null)
                {
                    return Error(401, "UNAUTHORIZED", "아이디 또는 비밀번호가 올바르지 않습니다.");
                }
                var (access, refresh) = Issue(user);
                return Ok(new { accessToken = access, refreshToken = refresh, memberType = user.MemberType });
            }
            if (method == "POST" && path == "/api/auth/refresh")
            {
                var old = (string)body["refreshToken"] ?? string.Empty;
                if (!_refreshTokens.TryGetValue(old, out var token) || token.Expires < DateTime.Now)
                {
                    return Error(401, "UNAUTHORIZED", "다시 로그인해 주세요.");
                }
                _refreshTokens.Remove(old);
                var (access, refresh) = Issue(token.User);
                return Ok(new { accessToken = access, refreshToken = refresh });
            }

            var header = request.Headers["Authorization"] ?? string.Empty;
            var bearer = header.StartsWith("Bearer ") ? header.Substring(7) : string.Empty;
            if (!_accessTokens.TryGetValue(bearer, out var auth) || auth.Expires < DateTime.Now)
            {
                return Error(401, "UNAUTHORIZED", "인증이 필요합니다.");
            }

            // main 은 자기 서비스 전부, sub 는 로그인 아이디와 같은 SubId 하나만
            var visible = _data.Services
                .Where(s => auth.User.MemberType == "sub" ? s.SubId == auth.User.UserId : s.Owner == auth.User.UserId)
                .ToList();
            if (method == "GET" && path == "/api/services")
            {
                var keyword = request.QueryString["keyword"] ?? string.Empty;
                return Page(visible.Where(s => s.SubId.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0).Select(ToDto), request.QueryString);
            }
            if (method == "GET" && path == "/api/notices")
            {
                return Page(_data.Notices.OrderByDescending(n => n.RegDate), request.QueryString);
            }

            // 서비스 하나에 대한 요청: /api/services/{id}[/active], /api/vpn/state/{id}, POST /api/vpn/{access|connect|disconnect}
            string subId = null, action = null;
            if (method == "GET" && parts.Length >= 4 && parts[2] == "services")
            {
                subId = parts[3];
                action = parts.Length == 5 ? parts[4] : "detail";
            }
            else if (method == "GET" && parts.Length == 5 && parts[2] == "vpn" && parts[3] == "state")
            {
                subId = parts[4];
                action = "state";
            }
            else if (method == "POST" && parts.Length == 4 && parts[2] == "vpn")
            {
                subId = (string)body["subId"];
                action = parts[3];
            }

            var service = visible.FirstOrDefault(s => s.SubId == subId);
            if (service == null)
            {
                return Error(404, "NOT_FOUND", "찾을 수 없습니다.");
            }
            _holders.TryGetValue(service.SubId, out var holder);
            switch (action)
            {
                case "detail":
                    return Ok(ToDto(service));
                case "active":
                    return Ok(holder != null && holder != session);
                case "state":
                    return Ok(new { ended = IsEnded(service), connected = holder != null, mine = holder == session });
                case "access":
                    if (IsEnded(service))
                    {
                        return Error(403, "SERVICE_EXPIRED", "서비스 기간이 종료되었습니다.");
                    }
                    return Ok(new { server = _data.VpnServer, userName = service.SubId, password = service.VpnPassword, pip = PublicIp(service, true) });
                case "connect":
                    _holders[service.SubId] = session; // 새 접속이 이전 세션에서 서비스를 가져온다
                    return Ok(true);
                case "disconnect":
                    if (holder == session)
                    {
                        _holders.Remove(service.SubId);
                    }
                    return Ok(true);
            }
            return Error(404, "NOT_FOUND", "찾을 수 없습니다.");
        }

        private (string, string) Issue(User user)
        {
            var access = Guid.NewGuid().ToString("N");
            var refresh = Guid.NewGuid().ToString("N");
            _accessTokens[access] = new Token { User = user, Expires = DateTime.Now + TokenLifetime };
            _refreshTokens[refresh] = new Token { User = user, Expires = DateTime.Now.AddDays(14) };
            return (access, refresh);
        }

        private object ToDto(Svc s) => new
        {
            s.SubId,
            s.SrvType,
            s.PayType,
            PubIp = PublicIp(s, false),
            s.EndDate,
            ConnectType = _holders.ContainsKey(s.SubId) ? "Y" : "N",
            ServiceEndedYn = IsEnded(s) ? "Y" : "N"
        };

        // 고정 서비스는 자기 IP, 유동 서비스는 접속 정보를 요청할 때 문서용 대역(198.51.100.x)에서 배정한다
        private string PublicIp(Svc s, bool assign)
        {
            if (s.SrvType != "DynamicIp")
            {
                return s.PubIp;
            }
            if (assign)
            {
                _assignedIps[s.SubId] = $"198.51.100.{_nextIp++ % 250 + 1}";
            }
            return _assignedIps.TryGetValue(s.SubId, out var ip) ? ip : string.Empty;
        }

        private static bool IsEnded(Svc s)
            => s.ServiceEndedYn == "Y"
               || DateTime.ParseExact(s.EndDate, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) < DateTime.Now;

        private static (int, object) Page<T>(IEnumerable<T> items, NameValueCollection query)
        {
            var list = items.ToList();
            var page = int.TryParse(query["page"], out var p) && p > 0 ? p : 1;
            var size = int.TryParse(query["size"], out var z) && z > 0 ? z : 20;
            return (200, new
            {
                data = list.Skip((page - 1) * size).Take(size),
                pagination = new { totalElements = list.Count, totalPages = (list.Count + size - 1) / size }
            });
        }

        private static JObject ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                var text = reader.ReadToEnd();
                return string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            }
        }

        private static (int, object) Ok(object data) => (200, new { data });

        private static (int, object) Error(int status, string code, string message) => (status, new { code, message });

        private class DataFile
        {
            public string AppVersion { get; set; }
            public string VpnServer { get; set; }
            public List<User> Users { get; set; } = new List<User>();
            public List<Svc> Services { get; set; } = new List<Svc>();
            public List<Notice> Notices { get; set; } = new List<Notice>();
        }

        private class User
        {
            public string UserId { get; set; }
            public string Password { get; set; }
            public string MemberType { get; set; }
        }

        private class Svc
        {
            public string Owner { get; set; }
            public string SubId { get; set; }
            public string SrvType { get; set; }
            public string PayType { get; set; }
            public string PubIp { get; set; }
            public string EndDate { get; set; }
            public string ServiceEndedYn { get; set; }
            public string VpnPassword { get; set; }
        }

        private class Notice
        {
            public long No { get; set; }
            public string Title { get; set; }
            public string RegDate { get; set; }
        }

        private class Token
        {
            public User User { get; set; }
            public DateTime Expires { get; set; }
        }
    }
}
