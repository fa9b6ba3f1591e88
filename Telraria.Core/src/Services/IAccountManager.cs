/*
 * Contract for managing several SIP accounts, each addressed by a Guid and paired with its own
 * ISipService session, reached through GetSession or DefaultSession. The account-level
 * registration, call-state and incoming-call events wrap the session event data in
 * AccountSourcedEventArgs. InitializeAsync is declared alongside operations to add, update,
 * remove, enable and set the default account, and AddAccountAsync returns the new account's Guid.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telraria.Core.Events;
using Telraria.Core.Models;

namespace Telraria.Core.Services;

public interface IAccountManager
{
    IReadOnlyList<AccountConfig> Accounts { get; }
    AccountConfig? DefaultAccount { get; }
    ISipService? DefaultSession { get; }

    event EventHandler? AccountsChanged;
    event EventHandler<AccountSourcedEventArgs<RegistrationStatusChangedEventArgs>>? RegistrationStatusChanged;
    event EventHandler<AccountSourcedEventArgs<CallStateChangedEventArgs>>? CallStateChanged;
    event EventHandler<AccountSourcedEventArgs<IncomingCallEventArgs>>? IncomingCallReceived;

    ISipService? GetSession(Guid accountId);

    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task<Guid> AddAccountAsync(string username, string password, string? displayName, bool isDefault, bool isEnabled, CancellationToken cancellationToken = default);
    Task UpdateAccountAsync(Guid id, string username, string password, string? displayName, CancellationToken cancellationToken = default);
    Task RemoveAccountAsync(Guid id, CancellationToken cancellationToken = default);
    Task SetDefaultAsync(Guid id, CancellationToken cancellationToken = default);
    Task SetEnabledAsync(Guid id, bool enabled, CancellationToken cancellationToken = default);
}
