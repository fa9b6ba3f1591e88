/*
 * Server address, port, credentials and transport passed to RegisterAsync.
 */
using Telraria.Core.Enums;

namespace Telraria.Core.Models;

public sealed record SipAccount(
    string Server,
    int Port,
    string Username,
    string Password,
    SipTransport Transport,
    string? DisplayName = null);
