/*
 * Checks how API codes map to display text. 'StaticIp' and 'Static' both give the fixed type, and
 * 'staticip' gives '-', so matching is case-sensitive. Null, empty and unknown codes give '-', and
 * IsConnection is true only for 'Y'.
 */
using Cynerio.App.Utils;
using Xunit;

// API 코드 -> 화면 글 (앱 어셈블리의 ConvertUtils, WPF 형식은 건드리지 않는다)
public class ConvertUtilsTests
{
    [Theory]
    [InlineData("StaticIp", "통신사 고정 VPN")]
    [InlineData("Static", "통신사 고정 VPN")]
    [InlineData("DynamicIp", "통신사 유동 VPN")]
    [InlineData("staticip", "-")]
    [InlineData("", "-")]
    [InlineData(null, "-")]
    public void ToServiceType_maps_srv_type_codes(string srvType, string expected)
    {
        Assert.Equal(expected, ConvertUtils.ToServiceType(srvType));
    }

    [Theory]
    [InlineData("Normal", "일반 결제")]
    [InlineData("Billing", "정기 결제")]
    [InlineData("", "-")]
    [InlineData(null, "-")]
    public void ToPayType_maps_pay_type_codes(string payType, string expected)
    {
        Assert.Equal(expected, ConvertUtils.ToPayType(payType));
    }

    [Theory]
    [InlineData("Y", true)]
    [InlineData("N", false)]
    [InlineData(null, false)]
    public void IsConnection_is_true_only_for_Y(string connectType, bool expected)
    {
        Assert.Equal(expected, ConvertUtils.IsConnection(connectType));
    }
}
