/*
 * Stages of a call's lifecycle, from Initiating through Ended.
 */
namespace Telraria.Core.Enums;

public enum CallState
{
    Initiating,
    Ringing,
    Active,
    OnHold,
    Ended,
}
