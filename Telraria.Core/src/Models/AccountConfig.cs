namespace Telraria.Core.Models;

/// <summary>
/// Configuration of a calling account, including its credentials.
/// </summary>
public sealed record AccountConfig(
    Guid Id,
    string Username,
    string Password,
    string DisplayName,
    bool IsDefault,
    bool IsEnabled);
