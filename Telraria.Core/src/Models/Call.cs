using Telraria.Core.Enums;

namespace Telraria.Core.Models;

/// <summary>
/// In-memory view of a currently-active call. Persistent history lives in
/// <see cref="CallHistoryEntry"/>.
/// </summary>
public sealed record Call(
    Guid Id,
    CallDirection Direction,
    CallState State,
    string RemoteParty,
    DateTimeOffset StartedAt,
    DateTimeOffset? AnsweredAt = null,
    DateTimeOffset? EndedAt = null,
    bool IsMuted = false);
