/*
 * Wraps one SipSorcerySipService and its account for tests. Every registration, call, consultation
 * and incoming-call event is queued as it is raised, so a test can wait for a state that may
 * already have passed. The wait helpers poll a queue every 20 ms until a matching event appears or
 * Timeout runs out. Events are never removed, so a match seen once is found again by a later wait.
 * RegisteredAsync gives a session that is known to be registered, and disposing the session
 * disposes the SIP service.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using Telraria.Core.Enums;
using Telraria.Core.Events;
using Telraria.Core.Models;
using Telraria.Sip.Services;

namespace Telraria.Tests;

/// <summary>
/// One SIP session on the stand-in PBX (stubs/pbx), whose address comes from TELRARIA_SIP_SERVER
/// (this machine when unset), with every event it raises kept in order.
/// </summary>
public sealed class PbxSession : IAsyncDisposable
{
    public static string Server => Environment.GetEnvironmentVariable("TELRARIA_SIP_SERVER") ?? "localhost";

    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    public PbxSession(string user, string? password = null, SipTransport transport = SipTransport.Udp)
    {
        // Port 5060. Without a password, the password is "senha" followed by the user, for example
        // "senha1001"; SippFarEnd registers 2001 the same way.
        Account = new SipAccount(Server, 5060, user, password ?? "senha" + user, transport);
        // Handlers are attached before any RegisterAsync, so no early event is missed.
        Sip.RegistrationStatusChanged += (_, e) => Registrations.Enqueue(e);
        Sip.CallStateChanged += (_, e) => Calls.Enqueue(e);
        Sip.ConsultationStateChanged += (_, e) => Consultations.Enqueue(e);
        Sip.IncomingCallReceived += (_, e) => Incoming.Enqueue(e);
    }

    public SipAccount Account { get; }
    public SipSorcerySipService Sip { get; } = new(NullLogger<SipSorcerySipService>.Instance);
    /// <summary>
    /// Concurrent queues let handlers add events while a waiting test enumerates them.
    /// </summary>
    public ConcurrentQueue<RegistrationStatusChangedEventArgs> Registrations { get; } = new();
    public ConcurrentQueue<CallStateChangedEventArgs> Calls { get; } = new();
    public ConcurrentQueue<CallStateChangedEventArgs> Consultations { get; } = new();
    public ConcurrentQueue<IncomingCallEventArgs> Incoming { get; } = new();

    public static async Task<PbxSession> RegisteredAsync(string user)
    {
        var session = new PbxSession(user);
        await session.Sip.RegisterAsync(session.Account);
        // A refused registration ends as a status rather than an exception, as the wrong-password
        // test shows. So the status is checked here, and the last event's reason goes into the
        // error.
        if (session.Sip.Status != RegistrationStatus.Registered)
            throw new InvalidOperationException($"{user} did not register: {session.Registrations.LastOrDefault()?.Reason}");
        return session;
    }

    /// <summary>Waits until the call events hold one in the given state and returns it.</summary>
    public Task<CallStateChangedEventArgs> CallReaches(CallState state) => Until(Calls, e => e.Call.State == state);

    public Task<CallStateChangedEventArgs> ConsultationReaches(CallState state) => Until(Consultations, e => e.Call.State == state);

    public Task<IncomingCallEventArgs> IncomingCall() => Until(Incoming, _ => true);

    /// <summary>
    /// Returns the first match in arrival order, not the newest. Enumerating a ConcurrentQueue
    /// reads a snapshot, so events added meanwhile are seen on the next poll.
    /// </summary>
    private static async Task<T> Until<T>(ConcurrentQueue<T> events, Func<T, bool> match)
    {
        var deadline = DateTime.UtcNow + Timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (events.FirstOrDefault(match) is { } found) return found;
            await Task.Delay(20);
        }
        // Reached after Timeout (10 s) with no match.
        throw new TimeoutException("Expected event did not arrive");
    }

    public ValueTask DisposeAsync() => Sip.DisposeAsync();
}
