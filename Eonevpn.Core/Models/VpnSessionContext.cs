using Eonevpn.Core.Constants;

namespace Eonevpn.Core.Models
{
    /// <summary>
    /// 한 번의 접속 시도와 그 접속의 정보.
    /// </summary>
    public class VpnSessionContext
    {
        public string SubId { get; set; }
        public VPNProtocol Protocol { get; set; }
        public SrvTypeCode SrvType { get; set; }
        public AccessInfo AccessInfo { get; set; }
    }

    /// <summary>
    /// API가 알려주는 접속 정보.
    /// </summary>
    public class AccessInfo
    {
        public string Server { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Pip { get; set; }
    }
}
