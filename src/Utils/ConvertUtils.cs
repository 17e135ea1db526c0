/*
 * Turns API code strings into the Korean labels shown on screen; a code with no matching case,
 * including null, becomes "-" or false.
 */
namespace Cynerio.App.Utils
{
    /// <summary>
    /// API 코드 값을 화면에 보이는 글로 바꾼다.
    /// </summary>
    public static class ConvertUtils
    {
        // ConnectType "Y": 어느 세션에서든 연결 중
        public static bool IsConnection(string connectType)
        {
            return connectType == "Y";
        }

        public static string ToServiceType(string srvType)
        {
            switch (srvType)
            {
                // "StaticIp" and "Static" share one label; matching is exact and case-sensitive,
                // so "static" reaches the default branch and shows "-".
                case "StaticIp":
                case "Static":
                    return "통신사 고정 VPN";
                case "DynamicIp":
                    return "통신사 유동 VPN";
                default:
                    return "-";
            }
        }

        public static string ToPayType(string payType)
        {
            switch (payType)
            {
                case "Normal":
                    return "일반 결제";
                case "Billing":
                    return "정기 결제";
                default:
                    return "-";
            }
        }
    }
}
