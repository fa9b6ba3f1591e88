/*
 * Contract for one SIP session: register an account, place, answer or reject a call, control mute,
 * hold and DTMF on the active call, and transfer it. Two transfer paths are declared.
 * BlindTransferAsync takes only a destination, while an attended transfer opens a ConsultationCall
 * with StartConsultationAsync and then completes or cancels it. Consultation changes come through
 * their own event, separate from CallStateChanged, both transfer results are reported as bool, and
 * the session is released through IAsyncDisposable.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Telraria.Core.Enums;
using Telraria.Core.Events;
using Telraria.Core.Models;

namespace Telraria.Core.Services;

public interface ISipService : IAsyncDisposable
{
    RegistrationStatus Status { get; }

    SipAccount? CurrentAccount { get; }

    Call? ActiveCall { get; }

    event EventHandler<RegistrationStatusChangedEventArgs>? RegistrationStatusChanged;

    event EventHandler<CallStateChangedEventArgs>? CallStateChanged;

    Task RegisterAsync(SipAccount account, CancellationToken cancellationToken = default);

    Task UnregisterAsync(CancellationToken cancellationToken = default);

    Task CallAsync(string destination, CancellationToken cancellationToken = default);

    Task HangupAsync(CancellationToken cancellationToken = default);

    Task SetMutedAsync(bool muted, CancellationToken cancellationToken = default);

    Task SetHoldAsync(bool onHold, CancellationToken cancellationToken = default);

    Task SendDtmfAsync(char digit, CancellationToken cancellationToken = default);

    Task<bool> BlindTransferAsync(string destination, CancellationToken cancellationToken = default);

    event EventHandler<IncomingCallEventArgs>? IncomingCallReceived;

    Task AnswerAsync(CancellationToken cancellationToken = default);

    Task RejectAsync(CancellationToken cancellationToken = default);

    Call? ConsultationCall { get; }

    event EventHandler<CallStateChangedEventArgs>? ConsultationStateChanged;

    Task StartConsultationAsync(string destination, CancellationToken cancellationToken = default);

    Task<bool> CompleteAttendedTransferAsync(CancellationToken cancellationToken = default);

    Task CancelConsultationAsync(CancellationToken cancellationToken = default);
}
