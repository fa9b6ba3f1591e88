// The project's own SIP user agent (RFC 3261 over UDP, TCP or TLS, digest authentication, RTP/PCMU
// audio), one instance per account. It keeps the class name under which AccountManager creates it.
using System.Collections.Concurrent;
using System.Net;
using Microsoft.Extensions.Logging;
using Telraria.Core.Enums;
using Telraria.Core.Events;
using Telraria.Core.Models;
using Telraria.Core.Services;
using Telraria.Sip.Media;
using Telraria.Sip.Protocol;

namespace Telraria.Sip.Services;

/// <summary>
/// Registers one account with its server, which also serves as outbound proxy for every request,
/// and carries the active call plus a consultation call for attended transfer.
/// </summary>
public sealed class SipSorcerySipService : ISipService
{
    /// <summary>
    /// T1 and T2 set the retransmission intervals of 500, 1000, 2000, 4000, 4000 ms and so on;
    /// 64*T1 = 32 s is the point where waiting stops.
    /// </summary>
    private const int T1 = 500;
    private const int T2 = 4000;
    /// <summary>
    /// Seconds asked for in REGISTER; the server's grant may differ.
    /// </summary>
    private const int DefaultExpires = 300;
    private const string UserAgent = "Click Fone";

    private readonly ILogger<SipSorcerySipService> _logger;
    /// <summary>
    /// Guards _main, _consult and _endedCallIds, which both API calls and the receive loop change.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Open client transactions keyed by Via branch and method, so that a response finds the
    /// request waiting for it.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientTransaction> _transactions = new();
    /// <summary>
    /// Responses already sent, keyed by the request's branch and method, so a retransmitted request
    /// gets the same answer without being handled again; each entry lives for 64*T1.
    /// </summary>
    private readonly ConcurrentDictionary<string, SipMessage> _sentResponses = new();
    /// <summary>
    /// Call-IDs of ended legs, so that a late BYE, INFO or NOTIFY gets 200 instead of 481.
    /// </summary>
    private readonly HashSet<string> _endedCallIds = new();
    /// <summary>
    /// Every REGISTER from this instance shares one Call-ID while _registerCSeq rises, so refreshes
    /// belong to the same registration.
    /// </summary>
    private readonly string _registerCallId = NewId();
    private int _registerCSeq;
    private SipChannel? _channel;
    private CancellationTokenSource? _refreshCts;
    private CallLeg? _main;
    private CallLeg? _consult;

    public SipSorcerySipService(ILogger<SipSorcerySipService> logger)
    {
        _logger = logger;
    }

    public RegistrationStatus Status { get; private set; } = RegistrationStatus.Unregistered;
    public SipAccount? CurrentAccount { get; private set; }
    public Call? ActiveCall => _main?.Call;
    public Call? ConsultationCall => _consult?.Call;

    public event EventHandler<RegistrationStatusChangedEventArgs>? RegistrationStatusChanged;
    public event EventHandler<CallStateChangedEventArgs>? CallStateChanged;
    public event EventHandler<IncomingCallEventArgs>? IncomingCallReceived;
    public event EventHandler<CallStateChangedEventArgs>? ConsultationStateChanged;

    // --- Registration ------------------------------------------------------------------------

    public async Task RegisterAsync(SipAccount account, CancellationToken cancellationToken = default)
    {
        // A pending refresh is stopped before registering again, so only one refresh timer is
        // live.
        StopRefresh();
        SetStatus(RegistrationStatus.Registering, null);
        try
        {
            // The channel is reopened only when server, port or transport change; otherwise the
            // open connection and its handler are reused.
            if (_channel is null || CurrentAccount is null ||
                (CurrentAccount.Server, CurrentAccount.Port, CurrentAccount.Transport) != (account.Server, account.Port, account.Transport))
            {
                if (_channel is not null) await _channel.DisposeAsync().ConfigureAwait(false);
                _channel = await SipChannel.OpenAsync(account.Server, account.Port, account.Transport, _logger, cancellationToken).ConfigureAwait(false);
                // The handler is attached once per channel; the replaced channel has been
                // disposed, so its loop stops raising messages.
                _channel.MessageReceived += OnMessage;
            }
            CurrentAccount = account;
            await RefreshRegistrationAsync(DefaultExpires, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Registration of {User} failed", account.Username);
            // Cancellation reaches the caller; any other error leaves Status as Failed, with the
            // exception message as the reason.
            SetStatus(RegistrationStatus.Failed, ex.Message);
        }
    }

    public async Task UnregisterAsync(CancellationToken cancellationToken = default)
    {
        StopRefresh();
        // A zero-expires REGISTER is sent only while registered, and the status becomes
        // Unregistered either way.
        if (Status == RegistrationStatus.Registered && _channel is not null)
        {
            try { await SendRegisterAsync(0, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _logger.LogWarning(ex, "Unregister failed"); }
        }
        SetStatus(RegistrationStatus.Unregistered, null);
    }

    private async Task RefreshRegistrationAsync(int expires, CancellationToken cancellationToken)
    {
        var response = await SendRegisterAsync(expires, cancellationToken).ConfigureAwait(false);
        // No answer within 64*T1, or a final code of 300 or above, leaves Failed and schedules no
        // refresh.
        if (response is null || response.StatusCode >= 300)
        {
            SetStatus(RegistrationStatus.Failed, response?.Status ?? "Sem resposta do servidor");
            return;
        }
        // The server may grant less time than asked; the refresh comes at four fifths of it.
        var contact = response.All("Contact").FirstOrDefault(c => c.Contains(_channel!.Local.ToString()));
        var granted = int.TryParse(SipMessage.Param(contact, "expires") ?? response["Expires"], out var e) ? e : expires;
        if (Status != RegistrationStatus.Registered) SetStatus(RegistrationStatus.Registered, null);
        var cts = _refreshCts = new CancellationTokenSource();
        // e.g. a grant of 300 s refreshes after 240 s, and a grant of 1 s gives 0, which is raised
        // to 1; each refresh again asks for the original expires.
        _ = Task.Delay(TimeSpan.FromSeconds(Math.Max(1, granted * 4 / 5)), cts.Token).ContinueWith(async t =>
        {
            if (t.IsCanceled) return;
            // The refresh runs without a token and is stopped only through _refreshCts, which
            // StopRefresh cancels.
            try { await RefreshRegistrationAsync(expires, CancellationToken.None).ConfigureAwait(false); }
            catch (Exception ex) { _logger.LogWarning(ex, "Registration refresh failed"); SetStatus(RegistrationStatus.Failed, ex.Message); }
        }, TaskScheduler.Default);
    }

    private async Task<SipMessage?> SendRegisterAsync(int expires, CancellationToken cancellationToken)
    {
        var account = CurrentAccount!;
        // The builder runs again for an authenticated retry, which therefore gets a new branch,
        // From tag and CSeq.
        var (response, _) = await SendAuthenticatedAsync(() => NewRequest("REGISTER", $"sip:{account.Server}",
                $"<{AccountUri}>", _registerCallId, Interlocked.Increment(ref _registerCSeq)).Add("Expires", expires.ToString()),
            cancellationToken: cancellationToken).ConfigureAwait(false);
        return response;
    }

    private void StopRefresh()
    {
        _refreshCts?.Cancel();
        _refreshCts = null;
    }

    private void SetStatus(RegistrationStatus status, string? reason)
    {
        Status = status;
        RegistrationStatusChanged?.Invoke(this, new RegistrationStatusChangedEventArgs(status, reason));
    }

    // --- Calls -------------------------------------------------------------------------------

    public Task CallAsync(string destination, CancellationToken cancellationToken = default)
        => PlaceCallAsync(destination, consultation: false);

    public async Task HangupAsync(CancellationToken cancellationToken = default)
    {
        var leg = _main;
        if (leg is null) return;
        // An unanswered incoming call is declined with 603; every other call goes through
        // EndAsync.
        if (leg.Call.Direction == CallDirection.Incoming && leg.Call.AnsweredAt is null)
            await RejectAsync(cancellationToken).ConfigureAwait(false);
        else
            await EndAsync(leg, null).ConfigureAwait(false);
    }

    public Task AnswerAsync(CancellationToken cancellationToken = default)
    {
        var leg = _main;
        // Only a ringing incoming call whose INVITE is kept can be answered; anything else returns
        // without effect.
        if (leg is not { Invite: not null } || leg.Call.Direction != CallDirection.Incoming || leg.Call.State != CallState.Ringing)
            return Task.CompletedTask;
        // Media is created before the SDP so that BuildSdp can put its port in the answer.
        leg.Media = new RtpAudioSession(_channel!.Local.Address, _logger);
        // ApplyRemoteSdp sets the RTP destination from the offer and returns the direction that
        // answers it.
        var answer = BuildSdp(leg, ApplyRemoteSdp(leg, leg.Invite.Body));
        var ok = Respond(leg.Invite, 200, "OK", leg.LocalTag, answer);
        leg.Media.Start();
        Update(leg, leg.Call with { State = CallState.Active, AnsweredAt = DateTimeOffset.UtcNow });
        // Over UDP the 200 is repeated in the background until the ACK arrives.
        _ = RetransmitUntilAckAsync(leg, ok);
        return Task.CompletedTask;
    }

    public Task RejectAsync(CancellationToken cancellationToken = default)
    {
        var leg = _main;
        if (leg is not { Invite: not null } || leg.Call.Direction != CallDirection.Incoming || leg.Call.AnsweredAt is not null)
            return Task.CompletedTask;
        // The leg's own tag goes into To, tying the 603 to this dialog.
        var response = Respond(leg.Invite, 603, "Decline", leg.LocalTag);
        EndLeg(leg, response.Status);
        return Task.CompletedTask;
    }

    public Task SetMutedAsync(bool muted, CancellationToken cancellationToken = default)
    {
        var leg = _main;
        if (leg is null) return Task.CompletedTask;
        if (leg.Media is not null) leg.Media.IsMuted = muted;
        Update(leg, leg.Call with { IsMuted = muted });
        return Task.CompletedTask;
    }

    public async Task SetHoldAsync(bool onHold, CancellationToken cancellationToken = default)
    {
        var leg = _main;
        if (leg is null || leg.Call.State is not (CallState.Active or CallState.OnHold)) return;
        // LocalHold is set before the answer is applied so that ApplyRemoteSdp keeps sending off,
        // and it is reverted when the re-INVITE is refused.
        leg.LocalHold = onHold;
        var (response, request) = await SendAuthenticatedAsync(() =>
        {
            var reinvite = DialogRequest(leg, "INVITE");
            // sendonly puts the far end on hold; sendrecv resumes the call.
            reinvite.Add("Content-Type", "application/sdp").Body = BuildSdp(leg, onHold ? "sendonly" : "sendrecv");
            return reinvite;
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (response is null || response.StatusCode >= 300)
        {
            _logger.LogWarning("Hold change refused: {Status}", response?.Status ?? "no answer");
            leg.LocalHold = !onHold;
            return;
        }
        // A 2xx to the re-INVITE needs an ACK carrying the same CSeq number.
        await SendAckAsync(leg, request.CSeq).ConfigureAwait(false);
        ApplyRemoteSdp(leg, response.Body);
        Update(leg, leg.Call with { State = onHold ? CallState.OnHold : CallState.Active });
    }

    public async Task SendDtmfAsync(char digit, CancellationToken cancellationToken = default)
    {
        var leg = _main;
        // DTMF goes only on an answered call, as INFO with a fixed Duration of 160.
        if (leg?.Call.AnsweredAt is null) return;
        await SendAuthenticatedAsync(() =>
        {
            var info = DialogRequest(leg, "INFO");
            info.Add("Content-Type", "application/dtmf-relay").Body = $"Signal={digit}\r\nDuration=160\r\n";
            return info;
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> BlindTransferAsync(string destination, CancellationToken cancellationToken = default)
    {
        var leg = _main;
        if (leg?.Call.AnsweredAt is null) return false;
        // Refer-To names the destination on the account's server; the call is ended with BYE only
        // after a 2xx to the REFER.
        if (!await ReferAsync(leg, $"<sip:{destination}@{CurrentAccount!.Server}>", cancellationToken).ConfigureAwait(false))
            return false;
        await EndAsync(leg, "Transferida").ConfigureAwait(false);
        return true;
    }

    // --- Consultation and attended transfer -------------------------------------------------

    public async Task StartConsultationAsync(string destination, CancellationToken cancellationToken = default)
    {
        if (_main?.Call.AnsweredAt is null) throw new InvalidOperationException("Nenhuma chamada em andamento");
        if (_consult is not null) throw new InvalidOperationException("Já existe uma consulta em andamento");
        // A refused hold is only logged inside SetHoldAsync, so the consultation starts even then.
        await SetHoldAsync(true, cancellationToken).ConfigureAwait(false);
        await PlaceCallAsync(destination, consultation: true).ConfigureAwait(false);
    }

    public async Task<bool> CompleteAttendedTransferAsync(CancellationToken cancellationToken = default)
    {
        var (main, consult) = (_main, _consult);
        // Requires an answered main call and an active consultation.
        if (main?.Call.AnsweredAt is null || consult?.Call.State != CallState.Active) return false;
        // Replaces names the consultation dialog as the consulted party sees it: its own tag is
        // the to-tag and this side's is the from-tag.
        var replaces = Uri.EscapeDataString($"{consult.CallId};to-tag={consult.RemoteTag};from-tag={consult.LocalTag}");
        var referTo = $"<sip:{consult.Call.RemoteParty}@{CurrentAccount!.Server}?Replaces={replaces}>";
        if (!await ReferAsync(main, referTo, cancellationToken).ConfigureAwait(false)) return false;
        // The consulted party's dialog is replaced by the transferee, which ends it from there.
        EndLeg(consult, "Transferida");
        await EndAsync(main, "Transferida").ConfigureAwait(false);
        return true;
    }

    public async Task CancelConsultationAsync(CancellationToken cancellationToken = default)
    {
        var consult = _consult;
        if (consult is null) return;
        // Before an answer EndAsync only marks the leg for CANCEL, so the main call is resumed
        // without waiting for the consultation to end.
        await EndAsync(consult, null).ConfigureAwait(false);
        await SetHoldAsync(false, cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> ReferAsync(CallLeg leg, string referTo, CancellationToken cancellationToken)
    {
        var (response, _) = await SendAuthenticatedAsync(() => DialogRequest(leg, "REFER")
            .Add("Refer-To", referTo).Add("Referred-By", $"<{AccountUri}>"), cancellationToken: cancellationToken).ConfigureAwait(false);
        // Only a 2xx final response counts, so 202 Accepted succeeds; the transfer's later
        // progress is not followed.
        if (response is { StatusCode: >= 200 and < 300 }) return true;
        _logger.LogInformation("REFER refused: {Status}", response?.Status ?? "no answer");
        return false;
    }

    /// <summary>
    /// Starts the INVITE and returns once it is under way; the answer, the failure and the
    /// ringing arrive as state changes.
    /// </summary>
    private Task PlaceCallAsync(string destination, bool consultation)
    {
        var account = CurrentAccount;
        if (account is null || _channel is null) throw new InvalidOperationException("Nenhuma conta registrada");
        var target = $"sip:{destination}@{account.Server}";
        // The leg starts as Initiating, with the dialled text as the remote party and with its
        // Call-ID, identity and target set for the dialog.
        var leg = new CallLeg(new Call(Guid.NewGuid(), CallDirection.Outgoing, CallState.Initiating, destination, DateTimeOffset.UtcNow))
        {
            IsConsultation = consultation,
            CallId = NewId(),
            LocalHeader = LocalIdentity,
            RemoteHeader = $"<{target}>",
            RemoteTarget = target,
        };
        // The slot is claimed under the lock, so of two racing calls for the same slot one gets
        // the exception.
        lock (_gate)
        {
            if ((consultation ? _consult : _main) is not null) throw new InvalidOperationException("Já existe uma chamada em andamento");
            if (consultation) _consult = leg; else _main = leg;
        }
        // Media opens its socket now so the offer carries its port; audio starts only once the
        // call is answered.
        leg.Media = new RtpAudioSession(_channel.Local.Address, _logger);
        Raise(leg, null);
        // Not awaited: the outcome arrives as state events.
        _ = RunInviteAsync(leg);
        return Task.CompletedTask;
    }

    private async Task RunInviteAsync(CallLeg leg)
    {
        try
        {
            var (response, invite) = await SendAuthenticatedAsync(() =>
            {
                var request = DialogRequest(leg, "INVITE");
                request.Add("Content-Type", "application/sdp").Body = BuildSdp(leg, "sendrecv");
                // The leg keeps the latest INVITE, which after a challenge is the authenticated
                // one, so a CANCEL copies that INVITE's Via and CSeq.
                leg.Invite = request;
                return request;
            }, provisional => OnInviteProvisional(leg, provisional), () => leg.CancelRequested).ConfigureAwait(false);

            if (response is null || response.StatusCode >= 300)
            {
                // A failure after a cancel ends the leg without a reason; otherwise the status
                // text, or a fixed no-answer text, is given.
                EndLeg(leg, leg.CancelRequested ? null : response?.Status ?? "Sem resposta");
                return;
            }
            leg.RemoteTag = response.ToTag;
            // Later requests go to the far end's Contact, and the caller uses the Record-Route
            // list in reverse order as its route set.
            leg.RemoteTarget = SipMessage.Uri(response["Contact"]) is { Length: > 0 } contact ? contact : leg.RemoteTarget;
            leg.RouteSet = response.All("Record-Route").Reverse().ToList();
            await SendAckAsync(leg, invite.CSeq).ConfigureAwait(false);
            if (leg.CancelRequested)
            {
                await EndAsync(leg, null).ConfigureAwait(false);
                return;
            }
            ApplyRemoteSdp(leg, response.Body);
            // Audio starts only after ApplyRemoteSdp has set the remote address from the answer.
            leg.Media!.Start();
            Update(leg, leg.Call with { State = CallState.Active, AnsweredAt = DateTimeOffset.UtcNow });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Call to {Destination} failed", leg.Call.RemoteParty);
            EndLeg(leg, ex.Message);
        }
    }

    private void OnInviteProvisional(CallLeg leg, SipMessage response)
    {
        // From here on a CANCEL may be sent, and one asked for earlier goes out now.
        leg.Provisional = true;
        if (leg.CancelRequested) SendCancel(leg);
        else if (response.StatusCode > 100 && leg.Call.State == CallState.Initiating)
            Update(leg, leg.Call with { State = CallState.Ringing });
    }

    /// <summary>Ends a call from this side: CANCEL before the answer, BYE after it.</summary>
    private async Task EndAsync(CallLeg leg, string? reason)
    {
        if (leg.Call.AnsweredAt is null && leg.Call.Direction == CallDirection.Outgoing)
        {
            // The INVITE's final answer (487) ends the call; CANCEL waits for a provisional answer.
            leg.CancelRequested = true;
            if (leg.Provisional) SendCancel(leg);
            return;
        }
        // The leg is ended locally before the BYE so listeners see Ended at once; a failed BYE is
        // only logged.
        EndLeg(leg, reason);
        try { await SendAuthenticatedAsync(() => DialogRequest(leg, "BYE")).ConfigureAwait(false); }
        catch (Exception ex) { _logger.LogWarning(ex, "BYE failed"); }
    }

    private void SendCancel(CallLeg leg)
    {
        // At most one CANCEL per leg, and none before an INVITE exists.
        if (leg.CancelSent || leg.Invite is not { } invite) return;
        leg.CancelSent = true;
        var cancel = SipMessage.Request("CANCEL", invite.RequestUri);
        // CANCEL copies the INVITE's request URI, top Via with the same branch, From, To, Call-ID
        // and Route, and uses its CSeq number, so the server matches it to that INVITE.
        foreach (var name in new[] { "Via", "Max-Forwards", "From", "To", "Call-ID", "Route" })
            foreach (var value in invite.All(name).Take(name == "Via" ? 1 : int.MaxValue)) cancel.Add(name, value);
        cancel.Add("CSeq", $"{invite.CSeq} CANCEL").Add("User-Agent", UserAgent);
        // Sent as its own transaction, waiting for the CANCEL's 200 in the background.
        _ = SendAsync(cancel);
    }

    private Task SendAckAsync(CallLeg leg, int cseq)
    {
        var ack = DialogRequest(leg, "ACK", cseq);
        // Kept so that a repeated 2xx can be answered with the same ACK.
        leg.Ack = ack;
        return _channel!.SendAsync(ack);
    }

    private void EndLeg(CallLeg leg, string? reason)
    {
        lock (_gate)
        {
            // Only a leg still in a slot is ended, so a repeated call for the same leg returns
            // here and Ended is raised once.
            if (_main == leg) _main = null;
            else if (_consult == leg) _consult = null;
            else return;
            // Late in-dialog requests with this Call-ID are answered with 200 from now on.
            _endedCallIds.Add(leg.CallId);
        }
        leg.Media?.Dispose();
        leg.Call = leg.Call with { State = CallState.Ended, EndedAt = DateTimeOffset.UtcNow };
        Raise(leg, reason);
    }

    private void Update(CallLeg leg, Call call)
    {
        leg.Call = call;
        Raise(leg, null);
    }

    private void Raise(CallLeg leg, string? reason)
    {
        var args = new CallStateChangedEventArgs(leg.Call, reason);
        // Consultation legs report on their own event, apart from the main call.
        if (leg.IsConsultation) ConsultationStateChanged?.Invoke(this, args);
        else CallStateChanged?.Invoke(this, args);
    }

    // --- Incoming messages -------------------------------------------------------------------

    private void OnMessage(SipMessage message)
    {
        if (!message.IsRequest)
        {
            // Responses match by top Via branch and CSeq method, and a match wakes the waiting
            // SendAsync.
            if (_transactions.TryGetValue(TxKey(message.Branch, message.CSeqMethod), out var tx))
            {
                if (message.StatusCode < 200)
                {
                    // GotProvisional stops retransmission and, for an INVITE, makes SendAsync wait
                    // without a time limit.
                    tx.GotProvisional = true;
                    tx.OnProvisional?.Invoke(message);
                    return;
                }
                // A failed INVITE needs an ACK, which is sent without waiting for any answer.
                if (message.CSeqMethod == "INVITE" && message.StatusCode >= 300) _ = SendAsync(FailureAck(tx.Request, message), expectAnswer: false);
                tx.Final.TrySetResult(message);
            }
            else if (message.CSeqMethod == "INVITE" && message.StatusCode is >= 200 and < 300 && FindLeg(message.CallId)?.Ack is { } ack)
            {
                // A repeated 2xx means the ACK was lost.
                _ = _channel!.SendAsync(ack);
            }
            return;
        }

        // A retransmitted request is answered with the stored response and not handled twice; ACKs
        // never have one stored.
        if (message.Method != "ACK" && _sentResponses.TryGetValue(TxKey(message.Branch, message.Method!), out var previous))
        {
            _ = _channel!.SendAsync(previous);
            return;
        }
        var leg = FindLeg(message.CallId);
        bool ended;
        lock (_gate) ended = _endedCallIds.Contains(message.CallId);
        switch (message.Method)
        {
            // An INVITE without a to-tag starts a new call.
            case "INVITE" when message.ToTag is null:
                OnNewInvite(message);
                break;
            case "INVITE" when leg is not null:
                // A re-INVITE from the far end, e.g. putting this side on hold.
                leg.AckReceived = false;
                // The 200 mirrors the far end's offer, e.g. its sendonly hold gets recvonly.
                var ok = Respond(message, 200, "OK", null, BuildSdp(leg, ApplyRemoteSdp(leg, message.Body)));
                _ = RetransmitUntilAckAsync(leg, ok);
                break;
            case "ACK":
                if (leg is not null) leg.AckReceived = true;
                break;
            case "BYE" when leg is not null:
                Respond(message, 200, "OK");
                EndLeg(leg, null);
                break;
            // CANCEL before the answer: 200 to the CANCEL, then 487 to the INVITE, and the leg
            // ends.
            case "CANCEL" when leg is { Invite: not null, Call.AnsweredAt: null } && leg.Call.Direction == CallDirection.Incoming:
                Respond(message, 200, "OK");
                Respond(leg.Invite, 487, "Request Terminated", leg.LocalTag);
                EndLeg(leg, "Cancelada pelo chamador");
                break;
            // Requests for a known or already ended call get 200, and OPTIONS gets 200 in every
            // case.
            case "BYE" or "INFO" or "NOTIFY" when leg is not null || ended:
            case "OPTIONS":
                Respond(message, 200, "OK");
                break;
            // These methods for an unknown call get 481, including a re-INVITE with a to-tag that
            // matches no leg.
            case "BYE" or "INFO" or "NOTIFY" or "CANCEL" or "INVITE":
                Respond(message, 481, "Call/Transaction Does Not Exist");
                break;
            default:
                // Anything else, including an incoming REFER, gets 501.
                Respond(message, 501, "Not Implemented");
                break;
        }
    }

    private void OnNewInvite(SipMessage invite)
    {
        // The caller's user part becomes the remote party; From and To are stored without tags so
        // that DialogRequest can append the current ones, and the callee keeps Record-Route in the
        // order received.
        var leg = new CallLeg(new Call(Guid.NewGuid(), CallDirection.Incoming, CallState.Ringing,
            SipMessage.User(invite["From"]), DateTimeOffset.UtcNow))
        {
            CallId = invite.CallId,
            RemoteTag = invite.FromTag,
            LocalHeader = SipMessage.WithoutTag(invite["To"] ?? string.Empty),
            RemoteHeader = SipMessage.WithoutTag(invite["From"] ?? string.Empty),
            RemoteTarget = SipMessage.Uri(invite["Contact"]),
            RouteSet = invite.All("Record-Route").ToList(),
            Invite = invite,
        };
        lock (_gate)
        {
            // Only one incoming call at a time, and only with an account; otherwise the caller
            // gets 486.
            if (_main is null && _consult is null && CurrentAccount is not null) _main = leg;
        }
        if (_main != leg)
        {
            // A one-off tag, since no leg exists for this call.
            Respond(invite, 486, "Busy Here", NewTag());
            return;
        }
        Respond(invite, 180, "Ringing", leg.LocalTag);
        IncomingCallReceived?.Invoke(this, new IncomingCallEventArgs(leg.Call));
    }

    private CallLeg? FindLeg(string callId)
    {
        lock (_gate) return _main?.CallId == callId ? _main : _consult?.CallId == callId ? _consult : null;
    }

    private SipMessage Respond(SipMessage request, int code, string reason, string? toTag = null, string? sdp = null)
    {
        var response = SipMessage.Response(request, code, reason, toTag);
        // A response to an INVITE with a code from 101 to 299 carries Contact, so that the far end
        // knows where to send in-dialog requests.
        if (request.Method == "INVITE" && code is > 100 and < 300) response.Add("Contact", ContactHeader);
        response.Add("User-Agent", UserAgent);
        if (sdp is not null) response.Add("Content-Type", "application/sdp").Body = sdp;
        // Kept for a while so a repeated request gets the same answer again.
        var key = TxKey(request.Branch, request.Method!);
        // Stored before sending, so a retransmission that arrives meanwhile already finds it; it
        // is removed after 32 s.
        _sentResponses[key] = response;
        _ = Task.Delay(64 * T1).ContinueWith(_ => _sentResponses.TryRemove(key, out SipMessage? _), TaskScheduler.Default);
        _ = _channel!.SendAsync(response);
        return response;
    }

    private async Task RetransmitUntilAckAsync(CallLeg leg, SipMessage response)
    {
        // A reliable transport delivers the 2xx itself, so nothing is repeated.
        if (_channel!.IsReliable) return;
        // Resends at 500, 1000, 2000, 4000, 4000 ms and so on, stopping on the ACK, when the call
        // ends, or after 32 s.
        for (int waited = 0, interval = T1; waited < 64 * T1 && !leg.AckReceived && leg.Call.State != CallState.Ended; waited += interval, interval = Math.Min(interval * 2, T2))
        {
            await Task.Delay(interval).ConfigureAwait(false);
            if (!leg.AckReceived) await _channel.SendAsync(response).ConfigureAwait(false);
        }
    }

    // --- Requests and transactions ----------------------------------------------------------

    private string AccountUri => $"sip:{CurrentAccount!.Username}@{CurrentAccount.Server}";

    private string LocalIdentity => string.IsNullOrWhiteSpace(CurrentAccount!.DisplayName)
        ? $"<{AccountUri}>"
        : $"\"{CurrentAccount.DisplayName}\" <{AccountUri}>";

    /// <summary>
    /// Contact uses the channel's bound local endpoint, with transport=tcp or tls on reliable
    /// links.
    /// </summary>
    private string ContactHeader => _channel!.IsReliable
        ? $"<sip:{CurrentAccount!.Username}@{_channel.Local};transport={_channel.ViaTransport.ToLowerInvariant()}>"
        : $"<sip:{CurrentAccount!.Username}@{_channel.Local}>";

    /// <summary>
    /// Each request gets a new branch and a new From tag; rport asks the server to reply to the
    /// source port.
    /// </summary>
    private SipMessage NewRequest(string method, string uri, string to, string callId, int cseq) =>
        SipMessage.Request(method, uri)
            .Add("Via", $"SIP/2.0/{_channel!.ViaTransport} {_channel.Local};branch=z9hG4bK{NewId()};rport")
            .Add("Max-Forwards", "70")
            .Add("From", $"{LocalIdentity};tag={NewTag()}")
            .Add("To", to)
            .Add("Call-ID", callId)
            .Add("CSeq", $"{cseq} {method}")
            .Add("Contact", ContactHeader)
            .Add("User-Agent", UserAgent);

    /// <summary>A request inside the call's dialog; ACK passes the CSeq of the INVITE it answers.</summary>
    private SipMessage DialogRequest(CallLeg leg, string method, int? cseq = null)
    {
        // In-dialog requests go to the remote target with the dialog's tags and route set; CSeq
        // rises by one per request, except for an ACK, which reuses the INVITE's number.
        var request = SipMessage.Request(method, leg.RemoteTarget)
            .Add("Via", $"SIP/2.0/{_channel!.ViaTransport} {_channel.Local};branch=z9hG4bK{NewId()};rport")
            .Add("Max-Forwards", "70")
            .Add("From", $"{leg.LocalHeader};tag={leg.LocalTag}")
            .Add("To", leg.RemoteTag is null ? leg.RemoteHeader : $"{leg.RemoteHeader};tag={leg.RemoteTag}")
            .Add("Call-ID", leg.CallId)
            .Add("CSeq", $"{cseq ?? Interlocked.Increment(ref leg.LocalCSeq)} {method}");
        foreach (var route in leg.RouteSet) request.Add("Route", route);
        return request.Add("Contact", ContactHeader).Add("User-Agent", UserAgent);
    }

    private static SipMessage FailureAck(SipMessage invite, SipMessage response)
    {
        // The ACK reuses only the INVITE's first Via, and so its branch, and takes To from the
        // response, which carries the far end's tag.
        var ack = SipMessage.Request("ACK", invite.RequestUri).Add("Via", invite["Via"]!);
        foreach (var name in new[] { "Max-Forwards", "From", "Call-ID", "Route" })
            foreach (var value in invite.All(name)) ack.Add(name, value);
        return ack.Add("To", response["To"]!).Add("CSeq", $"{invite.CSeq} ACK");
    }

    /// <summary>
    /// Sends the request built by <paramref name="build"/>; on a 401 or 407 challenge builds it
    /// again (new branch and CSeq) with the digest answer. A second challenge is returned as is.
    /// </summary>
    private async Task<(SipMessage? Response, SipMessage Request)> SendAuthenticatedAsync(
        Func<SipMessage> build, Action<SipMessage>? onProvisional = null, Func<bool>? stop = null,
        CancellationToken cancellationToken = default)
    {
        var request = build();
        var response = await SendAsync(request, true, onProvisional, cancellationToken).ConfigureAwait(false);
        // Anything other than 401 or 407 is returned at once, as is a challenge when stop returns
        // true.
        if (response is not { StatusCode: 401 or 407 } || stop?.Invoke() == true) return (response, request);
        var challenge = response[response.StatusCode == 401 ? "WWW-Authenticate" : "Proxy-Authenticate"] ?? string.Empty;
        // Building again gives a new branch and CSeq, so the retry is a new transaction.
        request = build();
        request.Add(response.StatusCode == 401 ? "Authorization" : "Proxy-Authorization",
            DigestAuth.Answer(challenge, request.Method!, request.RequestUri, CurrentAccount!.Username, CurrentAccount.Password));
        response = await SendAsync(request, true, onProvisional, cancellationToken).ConfigureAwait(false);
        return (response, request);
    }

    /// <summary>
    /// Sends a request and waits for its final response, repeating it over UDP from T1 doubling
    /// up to T2; null after 64*T1 with no answer. An INVITE that got a provisional answer waits
    /// for as long as it rings.
    /// </summary>
    private async Task<SipMessage?> SendAsync(SipMessage request, bool expectAnswer = true,
        Action<SipMessage>? onProvisional = null, CancellationToken cancellationToken = default)
    {
        var channel = _channel ?? throw new InvalidOperationException("Nenhuma conta registrada");
        if (!expectAnswer)
        {
            await channel.SendAsync(request).ConfigureAwait(false);
            return null;
        }
        var key = TxKey(request.Branch, request.Method!);
        var tx = new ClientTransaction(request, onProvisional);
        // Registered before sending, so even an immediate response finds it.
        _transactions[key] = tx;
        try
        {
            await channel.SendAsync(request).ConfigureAwait(false);
            for (int waited = 0, interval = T1; ; waited += interval, interval = Math.Min(interval * 2, T2))
            {
                // Once an INVITE has a provisional answer, waiting for its final response has no
                // time limit.
                if (tx.GotProvisional && request.Method == "INVITE")
                    return await tx.Final.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
                // The intervals 500, 1000, 2000, 4000, 4000 and so on add up to at least 32 s
                // before null is returned.
                if (waited >= 64 * T1) return null;
                var delay = Task.Delay(interval, cancellationToken);
                if (await Task.WhenAny(tx.Final.Task, delay).ConfigureAwait(false) == tx.Final.Task) return tx.Final.Task.Result;
                // A cancelled Task.Delay also completes WhenAny, and this turns that into an
                // exception.
                cancellationToken.ThrowIfCancellationRequested();
                // Over UDP the request is resent after each interval until a provisional answer
                // arrives.
                if (!channel.IsReliable && !tx.GotProvisional) await channel.SendAsync(request).ConfigureAwait(false);
            }
        }
        finally
        {
            // Removed whatever the outcome, so later responses with this key match nothing.
            _transactions.TryRemove(key, out _);
        }
    }

    // --- SDP ---------------------------------------------------------------------------------

    private string BuildSdp(CallLeg leg, string direction)
    {
        var ip = _channel!.Local.Address;
        // The version rises on every build so that a re-INVITE's SDP counts as changed; the port
        // is 0 when there is no media.
        return $"v=0\r\no=- {leg.SdpSession} {++leg.SdpVersion} IN IP4 {ip}\r\ns={UserAgent}\r\nc=IN IP4 {ip}\r\nt=0 0\r\n" +
               $"m=audio {leg.Media?.LocalPort ?? 0} RTP/AVP 0\r\na=rtpmap:0 PCMU/8000\r\na={direction}\r\n";
    }

    /// <summary>
    /// Takes the far end's address, port and direction from its SDP and returns the direction
    /// that answers it.
    /// </summary>
    private static string ApplyRemoteSdp(CallLeg leg, string sdp)
    {
        // Only the first c=IN IP4 and m=audio lines are read; an IPv6 or unparsable value leaves
        // Remote unchanged.
        var lines = sdp.Split('\n', StringSplitOptions.TrimEntries);
        var address = lines.FirstOrDefault(l => l.StartsWith("c=IN IP4 "))?[9..];
        var port = lines.FirstOrDefault(l => l.StartsWith("m=audio "))?.Split(' ')[1];
        if (leg.Media is not null && IPAddress.TryParse(address, out var ip) && int.TryParse(port, out var p))
            leg.Media.Remote = new IPEndPoint(ip, p);
        var remote = lines.FirstOrDefault(l => l is "a=sendonly" or "a=recvonly" or "a=inactive" or "a=sendrecv")?[2..] ?? "sendrecv";
        // The far end holds when it offers sendonly or inactive, and sending stops while either
        // side holds.
        leg.RemoteHold = remote is "sendonly" or "inactive";
        if (leg.Media is not null) leg.Media.IsSending = !leg.LocalHold && !leg.RemoteHold;
        // The answer mirrors the offer; with sendrecv or no direction, it is sendonly while this
        // side holds.
        return remote switch
        {
            "sendonly" => "recvonly",
            "recvonly" => "sendonly",
            "inactive" => "inactive",
            _ => leg.LocalHold ? "sendonly" : "sendrecv",
        };
    }

    private static string TxKey(string branch, string method) => $"{branch} {method}";
    private static string NewId() => Guid.NewGuid().ToString("N");
    /// <summary>
    /// The first 10 of the 32 hex digits of a new GUID.
    /// </summary>
    private static string NewTag() => NewId()[..10];

    public async ValueTask DisposeAsync()
    {
        try
        {
            // The consultation ends first, then the main call, then the registration; errors are
            // logged so that the channel is still closed.
            if (_consult is { } consult) await EndAsync(consult, null).ConfigureAwait(false);
            await HangupAsync().ConfigureAwait(false);
            await UnregisterAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error while closing the SIP session");
        }
        if (_channel is not null) await _channel.DisposeAsync().ConfigureAwait(false);
        _channel = null;
    }

    /// <summary>
    /// One request waiting for its final response; the receive loop completes Final, and its
    /// continuations run asynchronously so they do not hold up that loop.
    /// </summary>
    private sealed class ClientTransaction
    {
        public ClientTransaction(SipMessage request, Action<SipMessage>? onProvisional)
        {
            Request = request;
            OnProvisional = onProvisional;
        }

        public SipMessage Request { get; }
        public Action<SipMessage>? OnProvisional { get; }
        public TaskCompletionSource<SipMessage> Final { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Set by the receive loop and read by SendAsync on another thread, hence volatile.
        /// </summary>
        public volatile bool GotProvisional;
    }

    /// <summary>
    /// One dialog, either the main call or the consultation, with its tags, targets, route set,
    /// CSeq counter, SDP version and media.
    /// </summary>
    private sealed class CallLeg
    {
        public CallLeg(Call call) => Call = call;

        public Call Call { get; set; }
        public bool IsConsultation { get; init; }
        public string CallId { get; init; } = string.Empty;
        public string LocalTag { get; } = NewTag();
        public string? RemoteTag { get; set; }
        public string LocalHeader { get; init; } = string.Empty;
        public string RemoteHeader { get; init; } = string.Empty;
        public string RemoteTarget { get; set; } = string.Empty;
        public List<string> RouteSet { get; set; } = new();
        /// <summary>
        /// A field rather than a property so that Interlocked.Increment can take it by ref.
        /// </summary>
        public int LocalCSeq;
        public long SdpSession { get; } = Random.Shared.Next();
        public int SdpVersion;
        public SipMessage? Invite { get; set; }
        public SipMessage? Ack { get; set; }
        public RtpAudioSession? Media { get; set; }
        /// <summary>
        /// These flags are shared between the receive loop and API callers.
        /// </summary>
        public volatile bool Provisional;
        public volatile bool CancelRequested;
        public bool CancelSent { get; set; }
        public volatile bool AckReceived;
        public bool LocalHold { get; set; }
        public bool RemoteHold { get; set; }
    }
}
