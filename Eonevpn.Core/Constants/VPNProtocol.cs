/*
 * Protocol names; EMPTY marks a command that named no recognised protocol.
 */
namespace Eonevpn.Core.Constants
{
    public enum VPNProtocol
    {
        PPTP,
        OpenVPN,
        L2TP,
        IKEV2,
        EMPTY
    }
}
