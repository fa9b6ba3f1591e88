namespace Telraria.Core.Models;

/// <summary>
/// A saved contact entry.
/// </summary>
public sealed record Contact(
    long Id,
    string Name,
    string Phone,
    string? Email,
    string? Notes,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
