using Telraria.Core.Enums;
using Xunit;

namespace Telraria.Tests;

/// <summary>The SIP user agent against the stand-in PBX (stubs/pbx/start).</summary>
[Collection("pbx")]
public sealed class SipServiceTests
{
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
        await using var session = new PbxSession("1003", password: "errada");

        await session.Sip.RegisterAsync(session.Account);

        Assert.Equal(RegistrationStatus.Failed, session.Sip.Status);
        Assert.Equal("403 Forbidden", session.Registrations.Last().Reason);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Call_RingsIsAnsweredAndHungUpFromEitherEnd(bool calleeHangsUp)
    {
        await using var caller = await PbxSession.RegisteredAsync("1001");
        await using var callee = await PbxSession.RegisteredAsync("1002");

        await caller.Sip.CallAsync("1002");
        var incoming = await callee.IncomingCall();
        await caller.CallReaches(CallState.Ringing);
        Assert.Equal((CallDirection.Incoming, CallState.Ringing, "1001"), (incoming.Call.Direction, incoming.Call.State, incoming.Call.RemoteParty));

        await callee.Sip.AnswerAsync();
        var answered = await caller.CallReaches(CallState.Active);
        Assert.NotNull(answered.Call.AnsweredAt);
        Assert.Equal(CallState.Active, callee.Sip.ActiveCall!.State);

        await (calleeHangsUp ? callee : caller).Sip.HangupAsync();
        var ended = await caller.CallReaches(CallState.Ended);
        await callee.CallReaches(CallState.Ended);
        Assert.NotNull(ended.Call.EndedAt);
        Assert.Null(caller.Sip.ActiveCall);
        Assert.Null(callee.Sip.ActiveCall);
    }
}
