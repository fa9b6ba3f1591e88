namespace Telraria.UI.Services.Audio;

/// <summary>
/// Tiny dependency-free tone renderer for the in-app keypad (DTMF) tones
/// and the call-progress (ringback) loop. Returns 16-bit signed mono PCM
/// bytes ready for NAudio's <c>BufferedWaveProvider</c>.
/// </summary>
internal static class ToneSynth
{
    /// <summary>
    /// Sample rate in Hz. 8 kHz is the usual telephony rate and is
    /// sufficient for these tones.
    /// </summary>
    public const int SampleRate = 8000;

    /// <summary>
    /// Render two sine waves summed together (ITU-T Q.23 DTMF). Used
    /// by the keypad player.
    /// </summary>
    /// <param name="freq1Hz">Lower-frequency tone (DTMF: 697–941 Hz).</param>
    /// <param name="freq2Hz">Higher-frequency tone (DTMF: 1209–1477 Hz).</param>
    /// <param name="durationMs">Tone length in milliseconds.</param>
    /// <param name="amplitude">Scalar 0–1 multiplier on the
    /// normalized sum (e.g., 0.3 ≈ -10 dB peak).</param>
    public static byte[] DualTone(double freq1Hz, double freq2Hz, int durationMs, double amplitude = 0.30)
    {
        return Render(durationMs, amplitude, t =>
            Math.Sin(2.0 * Math.PI * freq1Hz * t) +
            Math.Sin(2.0 * Math.PI * freq2Hz * t), 2.0);
    }

    /// <summary>Single sine tone, used by the ringback loop.</summary>
    public static byte[] SingleTone(double freqHz, int durationMs, double amplitude = 0.30)
    {
        return Render(durationMs, amplitude, t => Math.Sin(2.0 * Math.PI * freqHz * t), 1.0);
    }

    private static byte[] Render(int durationMs, double amplitude, Func<double, double> wave, double normalizer)
    {
        // Integer math: 8000 * 120 / 1000 = 960 samples for a 120 ms keypad tone.
        var samples = SampleRate * durationMs / 1000;
        var buf = new short[samples];
        // With the default 0.30, peak is about 9830 out of 32767.
        var peak = amplitude * short.MaxValue;

        // Divide by the magnitude of the inner sum so peak amplitude
        // stays within [-amplitude, +amplitude] regardless of render
        // path (DTMF dual = 2.0, ringback single = 1.0). Without
        // normalization the dual-tone path would clip at 2× the
        // requested amplitude.
        for (var i = 0; i < samples; i++)
        {
            var t = (double)i / SampleRate;
            var v = peak * wave(t) / normalizer;
            // Clamping keeps an amplitude above 1 from wrapping around when cast to short.
            buf[i] = (short)Math.Clamp(v, short.MinValue, short.MaxValue);
        }

        // 5 ms fade in/out to avoid audible clicks. Capped at half the
        // buffer for very short tones.
        var fadeSamples = Math.Min(40, samples / 2);
        for (var i = 0; i < fadeSamples; i++)
        {
            var k = (double)i / fadeSamples;
            buf[i] = (short)(buf[i] * k);
            // Both ends share the same ramp factor, so the tail mirrors the head.
            buf[samples - 1 - i] = (short)(buf[samples - 1 - i] * k);
        }

        // Two bytes per 16-bit sample, copied in the platform's byte order, which is little-endian
        // on Windows as WAVE PCM expects.
        var bytes = new byte[samples * 2];
        Buffer.BlockCopy(buf, 0, bytes, 0, bytes.Length);
        return bytes;
    }
}
