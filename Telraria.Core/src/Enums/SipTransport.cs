/*
 * Transport used to reach the SIP server: UDP, TCP or TLS.
 */
namespace Telraria.Core.Enums;

public enum SipTransport
{
    Udp,
    Tcp,
    Tls,
}
