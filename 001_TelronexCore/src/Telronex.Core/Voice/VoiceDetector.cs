using System;
using System.IO;

namespace Telronex.Core.Voice;

/// <summary>
/// Barge-in detection while the reply plays: loud frames are checked for
/// pitch in the vocal range, voiced frames are integrated, and a gap longer
/// than <see cref="GapMs"/> forgets the evidence. Recent audio is kept in a
/// ring so a turn can be taken out as WAV.
/// </summary>
public sealed class VoiceDetector
{
    public const double PeriodMin = 0.35;

    public const double VoicedMs = 130.0;

    public const double GapMs = 130.0;

    public const double SilenceMs = 700.0;

    public const double ListenMin = 0.014;

    public const double ListenMax = 0.100;

    public const double NoiseMult = 3.2;

    public const double FloorCut = 0.09;

    public const double MinSpeechMs = 500.0;

    public const double MaxMs = 15000.0;

    public const double PreMs = 1000.0;

    public const int Rate = 16000;

    readonly float[] _ring = new float[Rate * 20];

    int _ringW, _ringLen;

    double _noise = 0.02;

    double _speechMs, _gapMs;

    public double Floor { get; private set; } = 0.04;

    public Frame Push(ReadOnlySpan<float> f, bool speaking)
    {
        foreach (float t in f)
        {
            _ring[_ringW] = t;
            _ringW = (_ringW + 1) % _ring.Length;
        }
        _ringLen = Math.Min(_ring.Length, _ringLen + f.Length);

        double sum = 0;
        foreach (float s in f) sum += s * s;
        double rms = f.Length > 0 ? Math.Sqrt(sum / f.Length) : 0;
        // For example, 320 samples cover 320 × 1000 / 16000 = 20 ms.
        double ms = f.Length * PreMs / Rate;

        // The floor is only adapted while the reply is silent.
        if (!speaking)
            _noise = rms < _noise ? rms : _noise + (rms - _noise) * 0.002;
        // For example, noise 0.01 gives a floor of 0.032; the result is kept within 0.014–0.100.
        Floor = Math.Min(ListenMax, Math.Max(ListenMin, _noise * NoiseMult));

        // While the reply plays the adapted floor is frozen, so a fixed 0.09 gate is used instead.
        bool loud = rms >= (speaking ? FloorCut : Floor);
        double per = loud ? Periodicity() : 0;
        bool voiced = loud && per >= PeriodMin;

        bool bargeIn = false;
        if (speaking)
        {
            // Voiced frames advance the burst; a gap longer than GapMs ends it.
            if (voiced)
            {
                _speechMs += ms;
                _gapMs = 0;
            }
            else
            {
                _gapMs += ms;
                if (_gapMs > GapMs) Reset();
            }
            // With 20 ms frames, seven voiced frames (140 ms) trigger barge-in, which stays raised
            // until a long gap or a Reset.
            bargeIn = _speechMs >= VoicedMs;
        }

        return new Frame(rms, per, loud, voiced, bargeIn, ms);
    }

    /// <summary>Forgets integrated speech evidence but keeps the ring.</summary>
    public void Reset()
    {
        _speechMs = 0;
        _gapMs = 0;
    }

    /// <summary>Up to the last <paramref name="n"/> samples in arrival order.</summary>
    public float[] Take(int n)
    {
        n = Math.Min(n, _ringLen);
        var o = new float[n];
        // Adding the ring length keeps the start index non-negative before wrapping.
        int start = (_ringW - n + _ring.Length) % _ring.Length;
        for (int i = 0; i < n; i++) o[i] = _ring[(start + i) % _ring.Length];
        return o;
    }

    /// <summary>
    /// How voice-like the most recent ~64 ms are: the best normalized
    /// autocorrelation over the human pitch lags. A pure tone scores ~1,
    /// broadband noise ~0.
    /// </summary>
    double Periodicity()
    {
        float[] x = Take(1024);
        int n = x.Length / 2;
        // The 1024 samples (64 ms at 16 kHz) are averaged in pairs; fewer than 120 halves leave
        // too little overlap at the longest lag.
        if (n < 120) return 0;
        var mono = new double[n];
        for (int i = 0; i < n; i++)
        {
            double m = 0;
            for (int k = 0; k < 2; k++) m += x[i * 2 + k];
            mono[i] = m / 2;
        }
        double e0 = 0;
        foreach (double v in mono) e0 += v * v;
        if (e0 < 1e-6) return 0;

        double best = 0;
        // Averaged pairs give 8 kHz, so lags 23–114 span about 348 Hz (8000/23) down to about 70
        // Hz (8000/114).
        for (int lag = 23; lag <= 114 && lag < n; lag++)
        {
            double num = 0, e1 = 0;
            for (int i = 0; i < n - lag; i++)
            {
                num += mono[i] * mono[i + lag];
                e1 += mono[i + lag] * mono[i + lag];
            }
            // The 1e-9 keeps the ratio finite when the lagged window holds only zeros.
            double r = num / Math.Sqrt(e0 * e1 + 1e-9);
            if (r > best) best = r;
        }
        return best;
    }

    /// <summary>One turn out as a 16-bit mono WAV file.</summary>
    public static byte[] Wav(float[] pcm)
    {
        using var ms = new MemoryStream(44 + pcm.Length * 2);
        using var w = new BinaryWriter(ms);
        // The RIFF size counts everything after its first 8 bytes: 36 header bytes plus the data.
        w.Write("RIFF"u8); w.Write(36 + pcm.Length * 2);
        w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1);   // PCM, mono
        w.Write(Rate); w.Write(Rate * 2);
        w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(pcm.Length * 2);
        // Negative samples scale by 32768 so -1.0 reaches -32768; the clamp bounds inputs beyond
        // ±1.
        foreach (float s in pcm) w.Write((short)Math.Clamp(s * (s < 0 ? 32768 : 32767), -32768, 32767));
        w.Flush();
        return ms.ToArray();
    }

    /// <summary>Normalizes signed 16-bit mono PCM into the detector's float domain.</summary>
    public static float[] ToFloat(ReadOnlySpan<short> pcm)
    {
        var o = new float[pcm.Length];
        for (int i = 0; i < pcm.Length; i++) o[i] = pcm[i] / 32768f;
        return o;
    }

    /// <param name="Rms">Overall level this frame.</param>
    /// <param name="Periodicity">How voice-like it is (0–1).</param>
    /// <param name="Loud">Clears the active gate.</param>
    /// <param name="Voiced">Pitch in the vocal range.</param>
    /// <param name="BargeIn">Integrated voiced evidence reached <see cref="VoicedMs"/>.</param>
    /// <param name="Ms">Audio this frame covers.</param>
    public readonly record struct Frame(double Rms, double Periodicity, bool Loud, bool Voiced, bool BargeIn, double Ms);
}
