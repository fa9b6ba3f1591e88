using Telraria.Core.Enums;

namespace Telraria.Core.Models;

/// <summary>
/// Persisted record of a completed or missed call.
/// </summary>
public sealed record CallHistoryEntry(
    long Id,
    Guid CallId,
    CallDirection Direction,
    string RemoteParty,
    string? DisplayName,
    DateTimeOffset StartedAt,
    DateTimeOffset? AnsweredAt,
    DateTimeOffset? EndedAt,
    int DurationSeconds,
    CallOutcome Outcome);
