/*
 * Carries one call's audio as RTP over its own UDP socket, which is bound to a system-chosen port
 * on the given address so that LocalPort can go into SDP before Start. Start launches the receive
 * loop, then opens the speaker and microphone. Microphone buffers reach OnCaptured, where they are
 * cut into 160-sample frames, mu-law encoded and sent to Remote. ReceiveAsync decodes incoming
 * PCMU into the playback buffer. Remote, IsMuted and IsSending are set from outside while audio
 * flows and are checked on every capture buffer, and Dispose stops the loop, the devices and the
 * socket.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using NAudio.Codecs;
using NAudio.Wave;

namespace Telraria.Sip.Media;

/// <summary>
/// The call's audio: RTP with PCMU (payload 0, 8 kHz, 20 ms frames) between the negotiated
/// addresses, the microphone in and the speaker out through NAudio. Where no audio device opens,
/// the call goes on without sound.
/// </summary>
internal sealed class RtpAudioSession : IDisposable
{
    /// <summary>
    /// 160 samples at 8000 Hz is 20 ms; a captured frame is 320 bytes of 16-bit PCM and becomes 160
    /// bytes of PCMU.
    /// </summary>
    private const int SamplesPerFrame = 160;
    private static readonly WaveFormat Format = new(8000, 16, 1);

    private readonly ILogger _logger;
    private readonly Socket _socket;
    private readonly CancellationTokenSource _cts = new();
    private readonly uint _ssrc = (uint)Random.Shared.Next();
    /// <summary>
    /// Captured PCM not yet sent; a remainder shorter than a frame waits for the next buffer.
    /// </summary>
    private readonly List<byte> _captured = new();
    private ushort _sequence = (ushort)Random.Shared.Next();
    private uint _timestamp = (uint)Random.Shared.Next();
    private WaveInEvent? _microphone;
    private WaveOutEvent? _speaker;
    private BufferedWaveProvider? _playback;

    public RtpAudioSession(IPAddress localAddress, ILogger logger)
    {
        _logger = logger;
        _socket = new Socket(localAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        // Port 0 lets the system pick a free port, which is then read back into LocalPort.
        _socket.Bind(new IPEndPoint(localAddress, 0));
        LocalPort = ((IPEndPoint)_socket.LocalEndPoint!).Port;
    }

    public int LocalPort { get; }
    public IPEndPoint? Remote { get; set; }

    /// <summary>While muted no microphone audio is sent.</summary>
    public bool IsMuted { get; set; }

    /// <summary>Cleared while the call is on hold in either direction.</summary>
    public bool IsSending { get; set; } = true;

    public void Start()
    {
        // The receive loop starts before the devices, so packets are still read if no device
        // opens; they are dropped while _playback is null.
        _ = ReceiveAsync();
        try
        {
            // DiscardOnBufferOverflow makes AddSamples drop audio when playback falls behind
            // instead of throwing.
            _playback = new BufferedWaveProvider(Format) { DiscardOnBufferOverflow = true };
            _speaker = new WaveOutEvent();
            _speaker.Init(_playback);
            _speaker.Play();
            // 20 ms asks for about one frame per callback, but OnCaptured accumulates, so any
            // buffer size works.
            _microphone = new WaveInEvent { WaveFormat = Format, BufferMilliseconds = 20 };
            _microphone.DataAvailable += (_, e) => OnCaptured(e.Buffer, e.BytesRecorded);
            _microphone.StartRecording();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "No audio device could be opened; the call goes on without sound");
        }
    }

    private void OnCaptured(byte[] buffer, int count)
    {
        // Audio captured while muted, held or before Remote is known is discarded rather than
        // queued, and the sequence number and timestamp do not advance over that gap.
        if (IsMuted || !IsSending || Remote is null) return;
        _captured.AddRange(buffer.AsSpan(0, count).ToArray());
        while (_captured.Count >= SamplesPerFrame * 2)
        {
            var packet = new byte[12 + SamplesPerFrame];
            // 0x80 is version 2 with no padding, extension or CSRCs; the next byte is marker 0 and
            // payload type 0.
            packet[0] = 0x80;
            packet[1] = 0; // PCMU
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), _sequence++);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), _timestamp);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
            // The timestamp advances by 160 samples per frame and the sequence by one per packet;
            // both wrap silently on overflow.
            _timestamp += SamplesPerFrame;
            for (var i = 0; i < SamplesPerFrame; i++)
                packet[12 + i] = MuLawEncoder.LinearToMuLawSample(BitConverter.ToInt16(_captured.GetRange(i * 2, 2).ToArray()));
            _captured.RemoveRange(0, SamplesPerFrame * 2);
            try { _socket.SendTo(packet, Remote); }
            catch (SocketException ex) { _logger.LogDebug(ex, "RTP send failed"); }
        }
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[2048];
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var read = await _socket.ReceiveAsync(buffer, SocketFlags.None, _cts.Token).ConfigureAwait(false);
                // Only PCMU is played; the 12-byte header (plus any CSRCs) is skipped.
                if (read <= 12 || (buffer[1] & 0x7F) != 0 || _playback is null) continue;
                // The low four bits of the first byte count CSRCs of 4 bytes each, e.g. 0x82 gives
                // an offset of 12 + 2*4 = 20.
                var offset = 12 + (buffer[0] & 0x0F) * 4;
                // Each PCMU byte decodes to two bytes of little-endian PCM, so a 160-byte payload
                // becomes 320 bytes.
                var pcm = new byte[(read - offset) * 2];
                for (var i = offset; i < read; i++)
                    BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan((i - offset) * 2), MuLawDecoder.MuLawToLinearSample(buffer[i]));
                _playback.AddSamples(pcm, 0, pcm.Length);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException ex) { _logger.LogDebug(ex, "RTP receive error"); }
        }
    }

    public void Dispose()
    {
        // Cancelling ends ReceiveAsync at its next await; disposing the socket afterwards ends a
        // pending receive with ObjectDisposedException, which the loop also treats as an exit.
        _cts.Cancel();
        try { _microphone?.StopRecording(); } catch { /* device already gone */ }
        _microphone?.Dispose();
        try { _speaker?.Stop(); } catch { /* device already gone */ }
        _speaker?.Dispose();
        _socket.Dispose();
    }
}
