/*
 * Subscribes to the account manager's CallStateChanged event when constructed and turns each Ended
 * call into one history entry. The first Ended event for a call Id starts a background write, and
 * later events for that Id are ignored. The write looks up a contact name for the remote party,
 * derives duration and outcome, and passes the entry to the history service. Failures are logged,
 * not thrown. Dispose removes the event subscription.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Telraria.Core.Enums;
using Telraria.Core.Events;
using Telraria.Core.Models;
using Telraria.Core.Services;

namespace Telraria.UI.Services;

/// <summary>
/// Writes each call that ends on any account to the call history, once per call.
/// </summary>
public sealed class CallHistoryRecorder : IDisposable
{
    private readonly IAccountManager _accounts;
    private readonly ICallHistoryService _history;
    private readonly IContactService _contacts;
    private readonly ILogger<CallHistoryRecorder> _logger;
    /// <summary>
    /// Used as a set of call Ids already recorded. TryAdd rejects a repeated Ended event even when
    /// events arrive concurrently. Entries are never removed.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _recorded = new();

    public CallHistoryRecorder(
        IAccountManager accounts,
        ICallHistoryService history,
        IContactService contacts,
        ILogger<CallHistoryRecorder> logger)
    {
        _accounts = accounts;
        _history = history;
        _contacts = contacts;
        _logger = logger;
        _accounts.CallStateChanged += OnCallStateChanged;
    }

    private void OnCallStateChanged(object? sender, AccountSourcedEventArgs<CallStateChangedEventArgs> e)
    {
        var call = e.Args.Call;
        if (call.State != CallState.Ended || !_recorded.TryAdd(call.Id, true)) return;
        // The task is discarded so the event handler returns at once. RecordAsync catches its own
        // exceptions.
        _ = RecordAsync(call, e.Args.Reason);
    }

    private async Task RecordAsync(Call call, string? reason)
    {
        try
        {
            var contact = await _contacts.FindByPhoneAsync(call.RemoteParty).ConfigureAwait(false);
            // When the call carries no end time, the current UTC time is used as the end.
            var endedAt = call.EndedAt ?? DateTimeOffset.UtcNow;
            // Counts from answer, not start, truncated to whole seconds: a call answered 90.9
            // seconds before its end gives 90. An unanswered call gives 0.
            var duration = call.AnsweredAt is { } answeredAt ? (int)(endedAt - answeredAt).TotalSeconds : 0;
            await _history.RecordAsync(new CallHistoryEntry(
                0, call.Id, call.Direction, call.RemoteParty, contact?.Name,
                call.StartedAt, call.AnsweredAt, endedAt, duration, OutcomeOf(call, reason))).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to record call {CallId}", call.Id);
        }
    }

    /// <summary>
    /// An unanswered call that ended on an error response ("603 Decline" sent here, "486 Busy
    /// Here" received) was declined here when incoming and refused when outgoing.
    /// </summary>
    private static CallOutcome OutcomeOf(Call call, string? reason)
    {
        var answered = call.AnsweredAt is not null;
        // Only the first three characters are parsed. "486 Busy Here" yields 486 and counts as an
        // error. "200 OK", a non-numeric reason, or one shorter than three characters does not.
        var errorResponse = reason is { Length: >= 3 } && int.TryParse(reason[..3], out var code) && code >= 400;
        if (call.Direction == CallDirection.Incoming)
            return answered ? CallOutcome.Answered : errorResponse ? CallOutcome.Rejected : CallOutcome.Missed;
        // Outgoing calls follow the same order: answered first, then an error response gives
        // Failed, otherwise OutgoingMissed.
        return answered ? CallOutcome.OutgoingAnswered : errorResponse ? CallOutcome.Failed : CallOutcome.OutgoingMissed;
    }

    public void Dispose() => _accounts.CallStateChanged -= OnCallStateChanged;
}
