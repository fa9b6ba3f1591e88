/*
 * Progress of SIP account registration, including a failed state.
 */
namespace Telraria.Core.Enums;

public enum RegistrationStatus
{
    Unregistered,
    Registering,
    Registered,
    Failed,
}
