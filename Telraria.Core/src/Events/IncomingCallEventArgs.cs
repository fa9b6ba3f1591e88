/*
 * Event data carrying the call delivered through IncomingCallReceived events.
 */
using System;
using Telraria.Core.Models;

namespace Telraria.Core.Events;

public sealed class IncomingCallEventArgs : EventArgs
{
    public IncomingCallEventArgs(Call call)
    {
        Call = call;
    }

    public Call Call { get; }
}
