using System.Collections.Generic;

namespace Eonevpn.Core.API
{
    /// <summary>
    /// API 클라이언트가 호출해도 되는 주소 목록 (전체 기본 URL, 예: "https://adm.vendor.example").
    /// </summary>
    public static class ApiClientOptions
    {
        public static HashSet<string> AllowedHosts { get; set; } = new HashSet<string>();
    }
}
