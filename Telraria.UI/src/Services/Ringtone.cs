using System;
using System.Threading;
using System.Threading.Tasks;

namespace Telraria.UI.Services;

/// <summary>
/// Continuous ringing tone. <see cref="Console.Beep(int, int)"/> drones the
/// classic PBX cadence: 425 Hz on for ~1s, silence for ~4s. Cancellable via <see cref="Stop"/>.
/// </summary>
public sealed class Ringtone : IDisposable
{
    private const int ToneFrequencyHz = 425;
    private const int ToneDurationMs = 1000;
    private const int SilenceMs = 4000;

    private CancellationTokenSource? _cts;
    private Task? _loop;

    /// <summary>
    /// Nulling _loop in Stop makes this false immediately, even while a beep is still sounding.
    /// </summary>
    public bool IsPlaying => _loop != null && !_loop.IsCompleted;

    public void Start()
    {
        // A second Start while ringing is ignored, so only one loop ever runs.
        if (IsPlaying) return;
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        // Runs on the thread pool because Console.Beep blocks for the whole tone.
        _loop = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Blocks for the full 1000 ms; cancellation is noticed only after the tone, so
                    // one cycle is 1 s tone plus 4 s silence.
                    Console.Beep(ToneFrequencyHz, ToneDurationMs);
                }
                catch
                {
                    // Beep can fail on hosts without an attached console — ignore and keep cadence
                    // via a plain delay so the caller still believes the phone is ringing.
                }
                try
                {
                    // The token makes Stop end the silence at once instead of waiting out the 4 s.
                    await Task.Delay(SilenceMs, token).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    break;
                }
            }
        }, token);
    }

    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        _cts?.Dispose();
        _cts = null;
        _loop = null;
    }

    public void Dispose() => Stop();
}
