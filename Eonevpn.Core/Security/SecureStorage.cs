/*
 * The settings object that SecureSettings serializes to JSON and encrypts. String fields default
 * to empty rather than null, while ConnectKey and DisconnectKey stay null unless they are seeded
 * from SecureOptions or set later.
 */
namespace Eonevpn.Core.Security
{
    /// <summary>
    /// 암호화되어 저장되는 사용자 설정.
    /// </summary>
    public class SecureStorage
    {
        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public bool IsAutoLogin { get; set; }
        public string AutoLoginId { get; set; } = string.Empty;
        public string MemberType { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public bool IsRememberId { get; set; }
        public string ConnectKey { get; set; }
        public string DisconnectKey { get; set; }
        public bool IsAutoStart { get; set; }
    }
}
