using Microsoft.Extensions.Logging;
using NAudio.Wave;

namespace Telraria.UI.Services.Audio;

/// <summary>
/// Plays a ringback loop (425 Hz, 1 s on / 4 s off) at the caller's
/// speaker while a call is dialing or ringing. Each <see cref="Start"/>
/// runs a background loop until <see cref="Stop"/> cancels it.
/// </summary>
/// <remarks>
/// Uses the same <see cref="ToneSynth"/> renderer as the keypad.
/// <see cref="Dispose"/> simply calls <see cref="Stop"/>.
/// </remarks>
public sealed class RingbackTone : IDisposable
{
    private const int ToneFreqHz = 425;
    private const int ToneOnMs = 1000;
    private const int ToneOffMs = 4000;
    private static readonly WaveFormat Format =
        new(ToneSynth.SampleRate, 16, 1);

    private readonly ILogger<RingbackTone> _logger;
    private readonly object _gate = new();
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public RingbackTone(ILogger<RingbackTone> logger)
    {
        _logger = logger;
    }

    public bool IsPlaying => _loop is { IsCompleted: false };

    public void Start()
    {
        CancellationToken token;
        lock (_gate)
        {
            // A second Start while a loop runs is a no-op, so only one ringback loop plays at a
            // time.
            if (IsPlaying) return;
            _cts = new CancellationTokenSource();
            token = _cts.Token;
            // Passing the token to Task.Run means a Stop before the task begins leaves it
            // cancelled without ever opening the device.
            _loop = Task.Run(() => RunAsync(token), token);
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            // Cancel can throw if the source was already disposed; that is swallowed so Stop stays
            // idempotent.
            try { _cts?.Cancel(); } catch { /* noop */ }
            _cts?.Dispose();
            _cts = null;
            // Clearing the task makes IsPlaying false at once, so Start can begin a new loop while
            // the old one is still winding down.
            _loop = null;
        }
        // The worker observes the cancelled token in its delay and exits on
        // its own, so there is no need to wait for it here (which would block
        // the UI thread).
    }

    private async Task RunAsync(CancellationToken token)
    {
        WaveOutEvent? waveOut = null;
        try
        {
            // One second of tone is rendered once and re-queued each cycle.
            var chunk = ToneSynth.SingleTone(ToneFreqHz, ToneOnMs);
            var provider = new BufferedWaveProvider(Format)
            {
                DiscardOnBufferOverflow = true,
                BufferDuration = TimeSpan.FromSeconds(6),
            };
            waveOut = new WaveOutEvent();
            waveOut.Init(provider);
            waveOut.Play();

            while (!token.IsCancellationRequested)
            {
                // Each cycle enqueues 1 s of tone; the 5 s delay leaves the buffer empty for the 4
                // s off phase, where the provider plays silence.
                provider.AddSamples(chunk, 0, chunk.Length);

                try
                {
                    // Keep the off phase cancellation-aware so Stop() ends
                    // the tone immediately.
                    await Task.Delay(ToneOnMs + ToneOffMs, token)
                              .ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Ringback playback exception");
        }
        finally
        {
            // Runs on every exit path, so the device opened by this loop is always released by
            // this loop.
            try { waveOut?.Stop(); } catch { /* noop */ }
            waveOut?.Dispose();
        }
    }

    public void Dispose()
    {
        Stop();
    }
}
