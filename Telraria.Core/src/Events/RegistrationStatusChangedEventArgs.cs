/*
 * Event data carrying the new registration status, plus optional reason text explaining the
 * change.
 */
using System;
using Telraria.Core.Enums;

namespace Telraria.Core.Events;

public sealed class RegistrationStatusChangedEventArgs : EventArgs
{
    public RegistrationStatusChangedEventArgs(RegistrationStatus status, string? reason = null)
    {
        Status = status;
        Reason = reason;
    }

    public RegistrationStatus Status { get; }

    public string? Reason { get; }
}
