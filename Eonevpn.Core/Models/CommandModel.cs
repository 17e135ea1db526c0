using Eonevpn.Core.Constants;

namespace Eonevpn.Core.Models
{
    /// <summary>
    /// 실행 인자나 파이프로 받은 명령 한 줄.
    /// </summary>
    public class CommandModel
    {
        public string Cmd { get; set; }
        public string SubId { get; set; }
        public VPNProtocol Protocol { get; set; } = VPNProtocol.EMPTY;
    }
}
