/*
 * Direction of a call, stored in history as its integer value.
 */
namespace Telraria.Core.Enums;

public enum CallDirection
{
    Outgoing,
    Incoming,
}
