/*
 * Wraps the transport to one SIP server. OpenAsync resolves the host, preferring IPv4, and opens
 * either a bound UDP socket or a TCP connection, optionally under TLS. It records Local for use in
 * Via and Contact and starts the matching receive loop. SendAsync serialises a message and writes
 * it under _sendGate. Both loops hand raw text to Dispatch, which parses it and raises
 * MessageReceived on the loop's own thread. DisposeAsync cancels the loop and closes the socket or
 * stream.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Telraria.Core.Enums;

namespace Telraria.Sip.Protocol;

/// <summary>
/// The link to the SIP server: a UDP socket, or one TCP connection (wrapped in TLS for
/// <see cref="SipTransport.Tls"/>). Every message goes to the server, which acts as outbound proxy.
/// </summary>
internal sealed class SipChannel : IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// A count of 1 with a maximum of 1 acts as a lock that can be held across awaits, so two
    /// writes to a TCP or TLS stream never interleave their bytes.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly IPEndPoint _server;
    private Socket? _udp;
    private TcpClient? _tcp;
    private Stream? _stream;

    private SipChannel(SipTransport transport, IPEndPoint server, ILogger logger)
    {
        Transport = transport;
        _server = server;
        _logger = logger;
    }

    public SipTransport Transport { get; }
    /// <summary>
    /// Loopback with port 0 until OpenAsync sets the real local endpoint.
    /// </summary>
    public IPEndPoint Local { get; private set; } = new(IPAddress.Loopback, 0);
    /// <summary>
    /// The enum name in upper case, e.g. Tls gives TLS, for Via and, lowercased, for the Contact
    /// transport parameter.
    /// </summary>
    public string ViaTransport => Transport.ToString().ToUpperInvariant();
    /// <summary>
    /// Anything but UDP counts as reliable, which turns off retransmission in the service.
    /// </summary>
    public bool IsReliable => Transport != SipTransport.Udp;

    public event Action<SipMessage>? MessageReceived;

    public static async Task<SipChannel> OpenAsync(string host, int port, SipTransport transport, ILogger logger, CancellationToken ct)
    {
        var addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
        // An IPv4 address is preferred, otherwise the first result is used; an empty result
        // throws.
        var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses[0];
        var channel = new SipChannel(transport, new IPEndPoint(address, port), logger);
        if (transport == SipTransport.Udp)
        {
            // Connecting a throwaway socket tells which local address routes to the server.
            using (var probe = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                probe.Connect(channel._server);
                channel._udp = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // Connecting a UDP socket only selects a route and sends nothing; binding to that
                // address with port 0 then takes a free port.
                channel._udp.Bind(new IPEndPoint(((IPEndPoint)probe.LocalEndPoint!).Address, 0));
            }
            channel.Local = (IPEndPoint)channel._udp.LocalEndPoint!;
            _ = channel.ReceiveUdpAsync();
        }
        else
        {
            channel._tcp = new TcpClient(address.AddressFamily);
            await channel._tcp.ConnectAsync(channel._server, ct).ConfigureAwait(false);
            channel.Local = (IPEndPoint)channel._tcp.Client.LocalEndPoint!;
            Stream stream = channel._tcp.GetStream();
            if (transport == SipTransport.Tls)
            {
                var ssl = new SslStream(stream);
                // The server certificate is checked against host with the default validation.
                await ssl.AuthenticateAsClientAsync(host).ConfigureAwait(false);
                stream = ssl;
            }
            channel._stream = stream;
            _ = channel.ReceiveStreamAsync();
        }
        return channel;
    }

    public async Task SendAsync(SipMessage message)
    {
        // The message is serialised before the gate is taken, so the lock covers only the write.
        var bytes = Encoding.UTF8.GetBytes(message.ToString());
        await _sendGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Over UDP every datagram goes to the server endpoint, whatever the message's URI.
            if (_udp is not null)
                await _udp.SendToAsync(bytes, SocketFlags.None, _server).ConfigureAwait(false);
            else
                await _stream!.WriteAsync(bytes).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    private async Task ReceiveUdpAsync()
    {
        // 65535 bytes holds any UDP datagram, so each receive yields one whole message.
        var buffer = new byte[65535];
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var result = await _udp!.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), _cts.Token).ConfigureAwait(false);
                Dispatch(Encoding.UTF8.GetString(buffer, 0, result.ReceivedBytes));
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException ex)
            {
                // An ICMP port-unreachable surfaces here on some systems; the socket stays usable.
                _logger.LogDebug(ex, "SIP UDP receive error");
            }
        }
    }

    private async Task ReceiveStreamAsync()
    {
        var pending = new List<byte>();
        var buffer = new byte[8192];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var read = await _stream!.ReadAsync(buffer, _cts.Token).ConfigureAwait(false);
                // Zero bytes means the peer closed the connection; the loop ends and the warning
                // below is logged.
                if (read == 0) break;
                pending.AddRange(buffer.AsSpan(0, read).ToArray());
                // A stream carries messages back to back; Content-Length tells where each ends.
                while (TakeMessage(pending) is { } text) Dispatch(text);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or IOException)
        {
        }
        // After DisposeAsync the token is cancelled, so only a close that was not asked for is
        // logged.
        if (!_cts.IsCancellationRequested) _logger.LogWarning("SIP connection to {Server} closed", _server);
    }

    private static string? TakeMessage(List<byte> pending)
    {
        // Keep-alive CRLFs between messages are dropped.
        while (pending.Count > 0 && (pending[0] == '\r' || pending[0] == '\n')) pending.RemoveAt(0);
        var text = Encoding.UTF8.GetString(pending.ToArray());
        var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0) return null;
        // Content-Length counts bytes, so the header text is converted back to a byte count
        // because multibyte characters make text and byte positions differ; e.g. 300 header bytes
        // and Content-Length 120 need 420 buffered bytes before a message is taken.
        var headBytes = Encoding.UTF8.GetByteCount(text[..(end + 4)]);
        // The compact "l" header is found too because Parse expands it; a missing or non-numeric
        // length counts as an empty body.
        var length = SipMessage.Parse(text[..(end + 4)])?["Content-Length"] is { } l && int.TryParse(l, out var n) ? n : 0;
        if (pending.Count < headBytes + length) return null;
        var message = Encoding.UTF8.GetString(pending.GetRange(0, headBytes + length).ToArray());
        // Only this message is removed, so bytes that follow stay for the next pass of the
        // caller's loop.
        pending.RemoveRange(0, headBytes + length);
        return message;
    }

    private void Dispatch(string text)
    {
        // Blank payloads, such as CRLF keep-alives over UDP, are ignored without logging.
        if (text.Trim().Length == 0) return;
        var message = SipMessage.Parse(text);
        if (message is null)
        {
            _logger.LogDebug("Unparsable SIP message dropped");
            return;
        }
        // Handler exceptions are logged and swallowed so that one message cannot end the receive
        // loop.
        try { MessageReceived?.Invoke(message); }
        catch (Exception ex) { _logger.LogError(ex, "Error handling SIP {What}", message.Method ?? message.Status); }
    }

    public ValueTask DisposeAsync()
    {
        // Cancelling first lets the loops see cancellation and exit quietly; the stream is
        // disposed before the client that owns it.
        _cts.Cancel();
        _udp?.Dispose();
        _stream?.Dispose();
        _tcp?.Dispose();
        return ValueTask.CompletedTask;
    }
}
