/*
 * Runs the SIP service end to end against the PBX. It covers registration over UDP and TCP, a
 * refused registration, and calls that ring, are answered, declined, cancelled, held and hung up.
 * It also covers DTMF and blind and attended transfer. Each test registers its own sessions on
 * fixed extensions: 1001, 1002, 1003, and 2001 through SippFarEnd. The "pbx" collection keeps
 * xUnit from running these tests in parallel with others in the same collection, since all of them
 * share those extensions.
 */
using Telraria.Core.Enums;
using Xunit;

namespace Telraria.Tests;

/// <summary>The SIP user agent against the stand-in PBX (stubs/pbx/start).</summary>
[Collection("pbx")]
public sealed class SipServiceTests
{
    /// <summary>
    /// Each transport registers and unregisters 1003. The statuses must arrive exactly in this
    /// order, with none repeated.
    /// </summary>
    [Theory]
    [InlineData(SipTransport.Udp)]
    [InlineData(SipTransport.Tcp)]
    public async Task Register_ThenUnregister(SipTransport transport)
    {
        await using var session = new PbxSession("1003", transport: transport);

        await session.Sip.RegisterAsync(session.Account);
        await session.Sip.UnregisterAsync();

        Assert.Equal(new[] { RegistrationStatus.Registering, RegistrationStatus.Registered, RegistrationStatus.Unregistered },
            session.Registrations.Select(e => e.Status));
        Assert.Equal(RegistrationStatus.Unregistered, session.Sip.Status);
    }

    [Fact]
    public async Task Register_WrongPassword_FailsWithTheServersReason()
    {
        // Any password other than the extension's usual one.
        await using var session = new PbxSession("1003", password: "errada");

        await session.Sip.RegisterAsync(session.Account);

        Assert.Equal(RegistrationStatus.Failed, session.Sip.Status);
        // The last registration event carries the server's status line as its reason.
        Assert.Equal("403 Forbidden", session.Registrations.Last().Reason);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Call_RingsIsAnsweredAndHungUpFromEitherEnd(bool calleeHangsUp)
    {
        // Two separate user agents, 1001 and 1002. await using disposes both even when an assert
        // fails.
        await using var caller = await PbxSession.RegisteredAsync("1001");
        await using var callee = await PbxSession.RegisteredAsync("1002");

        await caller.Sip.CallAsync("1002");
        // The callee's event is awaited before the caller's Ringing; both are kept in queues, so
        // the order they arrived in does not matter.
        var incoming = await callee.IncomingCall();
        await caller.CallReaches(CallState.Ringing);
        // The callee sees the caller's extension as the remote party.
        Assert.Equal((CallDirection.Incoming, CallState.Ringing, "1001"), (incoming.Call.Direction, incoming.Call.State, incoming.Call.RemoteParty));

        await callee.Sip.AnswerAsync();
        var answered = await caller.CallReaches(CallState.Active);
        Assert.NotNull(answered.Call.AnsweredAt);
        Assert.Equal(CallState.Active, callee.Sip.ActiveCall!.State);

        // The same checks follow whichever end hangs up: both sides reach Ended and clear
        // ActiveCall.
        await (calleeHangsUp ? callee : caller).Sip.HangupAsync();
        var ended = await caller.CallReaches(CallState.Ended);
        await callee.CallReaches(CallState.Ended);
        Assert.NotNull(ended.Call.EndedAt);
        Assert.Null(caller.Sip.ActiveCall);
        Assert.Null(callee.Sip.ActiveCall);
    }

    [Fact]
    public async Task Call_DeclinedByTheCallee_EndsBothSidesWithTheDecline()
    {
        await using var caller = await PbxSession.RegisteredAsync("1001");
        await using var callee = await PbxSession.RegisteredAsync("1002");

        await caller.Sip.CallAsync("1002");
        await callee.IncomingCall();
        await callee.Sip.RejectAsync();

        // The caller's Ended event carries the 603 status. The callee's call ends without
        // AnsweredAt, since it was never answered.
        Assert.Equal("603 Decline", (await caller.CallReaches(CallState.Ended)).Reason);
        Assert.Null((await callee.CallReaches(CallState.Ended)).Call.AnsweredAt);
    }

    [Fact]
    public async Task Call_CancelledWhileRinging_EndsTheCalleesCall()
    {
        await using var caller = await PbxSession.RegisteredAsync("1001");
        await using var callee = await PbxSession.RegisteredAsync("1002");

        await caller.Sip.CallAsync("1002");
        await callee.IncomingCall();
        await caller.CallReaches(CallState.Ringing);
        // Hanging up while still Ringing also ends the callee's ringing call.
        await caller.Sip.HangupAsync();

        await caller.CallReaches(CallState.Ended);
        await callee.CallReaches(CallState.Ended);
        Assert.Null(callee.Sip.ActiveCall);
    }

    [Fact]
    public async Task Hold_ThenUnhold_ChangesTheCallStateThroughReInvites()
    {
        await using var caller = await PbxSession.RegisteredAsync("1001");
        await using var callee = await PbxSession.RegisteredAsync("1002");
        await caller.Sip.CallAsync("1002");
        await callee.IncomingCall();
        await callee.Sip.AnswerAsync();
        await caller.CallReaches(CallState.Active);

        await caller.Sip.SetHoldAsync(true);
        // Checked straight after the await, so the hold must have taken effect by the time
        // SetHoldAsync returns.
        Assert.Equal(CallState.OnHold, caller.Sip.ActiveCall!.State);
        await caller.Sip.SetHoldAsync(false);

        // The caller's complete event history: the three setup states, then one OnHold and back to
        // Active.
        Assert.Equal(new[] { CallState.Initiating, CallState.Ringing, CallState.Active, CallState.OnHold, CallState.Active },
            caller.Calls.Select(e => e.Call.State));
        // After unhold, the callee's own call is Active.
        Assert.Equal(CallState.Active, callee.Sip.ActiveCall!.State);
    }

    [Fact]
    public async Task Dtmf_ReachesTheFarEndInTheCallsDialog()
    {
        // sipp on 2001 is started and registered before the call is placed.
        await using var farEnd = await SippFarEnd.StartAsync();
        await using var caller = await PbxSession.RegisteredAsync("1001");
        await caller.Sip.CallAsync(SippFarEnd.Extension);
        await caller.CallReaches(CallState.Active);

        // The far end's log must show the digit as an INFO with Signal=5, sent inside the call's
        // dialog.
        await caller.Sip.SendDtmfAsync('5');
        await caller.Sip.HangupAsync();

        // FinishedLogAsync waits for sipp to finish its one call, which the hangup above ends.
        Assert.Contains("INFO Signal=5", await farEnd.FinishedLogAsync());
    }

    [Fact]
    public async Task BlindTransfer_AcceptedByTheFarEnd_RefersToTheDestinationAndEndsTheCall()
    {
        await using var farEnd = await SippFarEnd.StartAsync();
        await using var caller = await PbxSession.RegisteredAsync("1001");
        await caller.Sip.CallAsync(SippFarEnd.Extension);
        await caller.CallReaches(CallState.Active);

        // True means the far end accepted the REFER; after that, the caller no longer holds the
        // call.
        Assert.True(await caller.Sip.BlindTransferAsync("1003"));

        // The destination is sent as a SIP URI on the PBX server's host.
        Assert.Contains($"Refer-To <sip:1003@{PbxSession.Server}>", await farEnd.FinishedLogAsync());
        Assert.Null(caller.Sip.ActiveCall);
    }

    [Fact]
    public async Task BlindTransfer_RefusedByTheFarEnd_KeepsTheCall()
    {
        // Here the far end is another SipSorcerySipService session, which this test expects to
        // refuse the transfer.
        await using var caller = await PbxSession.RegisteredAsync("1001");
        await using var callee = await PbxSession.RegisteredAsync("1002");
        await caller.Sip.CallAsync("1002");
        await callee.IncomingCall();
        await callee.Sip.AnswerAsync();
        await caller.CallReaches(CallState.Active);

        Assert.False(await caller.Sip.BlindTransferAsync("1003"));
        Assert.Equal(CallState.Active, caller.Sip.ActiveCall!.State);
    }

    [Fact]
    public async Task AttendedTransfer_RefersTheFarEndToTheConsultedPartyWithReplaces()
    {
        await using var farEnd = await SippFarEnd.StartAsync();
        await using var caller = await PbxSession.RegisteredAsync("1001");
        await using var consulted = await PbxSession.RegisteredAsync("1003");
        await caller.Sip.CallAsync(SippFarEnd.Extension);
        await caller.CallReaches(CallState.Active);

        // Puts the first call on hold and places a second call to 1003. That call is tracked in
        // ConsultationCall and the Consultations queue.
        await caller.Sip.StartConsultationAsync("1003");
        Assert.Equal(CallState.OnHold, caller.Sip.ActiveCall!.State);
        await consulted.IncomingCall();
        await consulted.Sip.AnswerAsync();
        await caller.ConsultationReaches(CallState.Active);
        // Completed only once the consultation is Active; true means the transfer went through.
        Assert.True(await caller.Sip.CompleteAttendedTransferAsync());

        var referTo = Assert.Single((await farEnd.FinishedLogAsync()).Split('\n'), l => l.StartsWith("Refer-To"));
        // The Replaces value inside the URI is percent-encoded: a call id, then to-tag and
        // from-tag after encoded ';' and '=' (%3B, %3D).
        Assert.Matches($"^Refer-To <sip:1003@{PbxSession.Server}\\?Replaces=[^%>]+%3Bto-tag%3D[^%>]+%3Bfrom-tag%3D[^%>]+>", referTo);
        // After the transfer, the caller holds neither call.
        Assert.Null(caller.Sip.ActiveCall);
        Assert.Null(caller.Sip.ConsultationCall);
    }
}
