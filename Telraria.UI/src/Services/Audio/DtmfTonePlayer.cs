using Microsoft.Extensions.Logging;
using NAudio.Wave;

namespace Telraria.UI.Services.Audio;

/// <summary>
/// Plays a single DTMF digit as a dual-tone sine composite via
/// <see cref="ToneSynth.DualTone"/> + <see cref="BufferedWaveProvider"/>.
/// One <see cref="WaveOutEvent"/> + provider is lazily created on first use.
///
/// Concurrency: the private <see cref="_gate"/> serializes audio-device
/// and buffer access so rapid digits re-use the same player safely.
/// </summary>
public sealed class DtmfTonePlayer : IDtmfTonePlayer, IDisposable
{
    // Tone length per digit.
    private const int ToneDurationMs = 120;

    /// <summary>
    /// 8000 Hz mono 16-bit signed PCM, matching the output of the
    /// <see cref="ToneSynth"/> render helpers.
    /// </summary>
    private static readonly WaveFormat Format =
        new WaveFormat(ToneSynth.SampleRate, 16, 1);

    private readonly ILogger<DtmfTonePlayer> _logger;
    private readonly object _gate = new();

    private WaveOutEvent? _waveOut;
    private BufferedWaveProvider? _provider;
    private bool _disposed;

    // ITU-T Q.23 DTMF frequencies (low group, high group).
    private static readonly Dictionary<char, (int Hz1, int Hz2)> DtmfMap = new()
    {
        ['1'] = (697, 1209), ['2'] = (697, 1336), ['3'] = (697, 1477),
        ['4'] = (770, 1209), ['5'] = (770, 1336), ['6'] = (770, 1477),
        ['7'] = (852, 1209), ['8'] = (852, 1336), ['9'] = (852, 1477),
        ['*'] = (941, 1209), ['0'] = (941, 1336), ['#'] = (941, 1477),
    };

    public DtmfTonePlayer(ILogger<DtmfTonePlayer> logger)
    {
        _logger = logger;
    }

    public void Play(char digit)
    {
        // Unknown digits return before any audio device is touched, so pressing an unmapped key
        // never opens the output.
        if (!DtmfMap.TryGetValue(digit, out var freqs)) return;
        // Checked again under the lock; this early exit only skips rendering the tone once
        // disposed.
        if (_disposed) return;

        // Fire-and-forget: the buffered provider drains in the background.
        var wave = ToneSynth.DualTone(freqs.Hz1, freqs.Hz2, ToneDurationMs);

        lock (_gate)
        {
            if (_disposed) return;
            try
            {
                // The device and provider are created together on the first successful digit and
                // reused for every later one.
                if (_waveOut == null)
                {
                    _provider = new BufferedWaveProvider(Format)
                    {
                        DiscardOnBufferOverflow = true,
                        BufferDuration = TimeSpan.FromMilliseconds(500),
                    };
                    _waveOut = new WaveOutEvent();
                    _waveOut.Init(_provider);
                    _waveOut.Play();
                }

                // Clearing first drops any unplayed remainder, so a new digit cuts off the
                // previous one instead of queueing behind it.
                _provider!.ClearBuffer();
                _provider.AddSamples(wave, 0, wave.Length);
            }
            catch (Exception ex)
            {
                // No default audio output device, device busy, etc.
                // Fail silently so the phone UI is never blocked; log at
                // Debug only to avoid noise on machines without speakers.
                _logger.LogDebug(ex, "DTMF playback failed for {Digit}", digit);
                // A device that failed to open is dropped, so the next digit tries again.
                _waveOut?.Dispose();
                _waveOut = null;
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Setting this under the lock guarantees no Play call can recreate the device after
            // disposal.
            _disposed = true;
            try { _waveOut?.Stop(); } catch { /* noop */ }
            _waveOut?.Dispose();
            _waveOut = null;
            _provider = null;
        }
    }
}
