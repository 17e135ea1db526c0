namespace Eonevpn.Core.Constants
{
    /// <summary>
    /// API의 SrvType 값과 같은 이름.
    /// </summary>
    public enum SrvTypeCode
    {
        Static,
        StaticIp,
        DynamicIp
    }
}
