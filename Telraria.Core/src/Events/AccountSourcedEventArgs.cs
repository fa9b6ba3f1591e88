using System;

namespace Telraria.Core.Events;

/// <summary>
/// A session event re-raised by the account manager, tagged with the account it came from.
/// </summary>
public sealed class AccountSourcedEventArgs<T> : EventArgs where T : EventArgs
{
    public AccountSourcedEventArgs(Guid accountId, T args)
    {
        AccountId = accountId;
        Args = args;
    }

    public Guid AccountId { get; }

    public T Args { get; }
}
