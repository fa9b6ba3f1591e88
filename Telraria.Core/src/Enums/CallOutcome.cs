/*
 * Call result, saved to history as an integer, so member order matters.
 */
namespace Telraria.Core.Enums;

public enum CallOutcome
{
    Answered,
    Missed,
    Rejected,
    OutgoingAnswered,
    OutgoingMissed,
    Failed,
}
