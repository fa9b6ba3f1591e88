/*
 * Event data carrying the call whose state changed, plus optional reason text.
 */
using System;
using Telraria.Core.Models;

namespace Telraria.Core.Events;

public sealed class CallStateChangedEventArgs : EventArgs
{
    public CallStateChangedEventArgs(Call call, string? reason = null)
    {
        Call = call;
        Reason = reason;
    }

    public Call Call { get; }
    public string? Reason { get; }
}
