namespace DynamicIsland.Services;

/// <summary>
/// Turns a short stretch of mono audio into the bars you see: a Fourier transform, the energy
/// in each smoothed into a few bands, each shown easing towards what it now is.
///
/// Pure functions, no clock, no Dispatcher, no device, so the chart logic is exercised with a
/// sine of a known frequency instead of a microphone: 440 Hz has to come out in the band that
/// contains 440 Hz and nowhere else.
/// </summary>
public static class Spectrum
{
    /// <summary>An in-place radix-2 transform. <paramref name="re"/> and <paramref name="im"/>
    /// are the same length, a power of two, and become the frequency content of what they held.</summary>
    public static void Fft(float[] re, float[] im)
    {
        int n = re.Length;
        // This is the bit-reversal reorder, so the butterflies below can work in place. For n = 8,
        // index 1 (001) swaps with 4 (100) and 3 (011) with 6 (110).
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            // This carries the reversed increment down from the top bit, clearing set bits until
            // it reaches a clear one.
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j ^= bit;
            // Swapping only when i < j moves each pair once. Without it, the second visit would
            // swap the pair back.
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            // The negative angle gives the forward transform.
            double ang = -2 * Math.PI / len;
            float wRe = (float)Math.Cos(ang), wIm = (float)Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                float cr = 1, ci = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    float tRe = re[b] * cr - im[b] * ci, tIm = re[b] * ci + im[b] * cr;
                    re[b] = re[a] - tRe; im[b] = im[a] - tIm;
                    re[a] += tRe;        im[a] += tIm;
                    // The twiddle factor is rotated by one step each time instead of calling Cos
                    // and Sin for every k.
                    float nc = cr * wRe - ci * wIm; ci = cr * wIm + ci * wRe; cr = nc;
                }
            }
        }
    }

    /// <summary>Hann window: stops the transform reading the seam between this block and the
    /// next one as a real sound with a frequency of its own.</summary>
    public static float[] Hann(int n)
    {
        var w = new float[n];
        // This divides by n − 1, so n must be at least 2. With n = 1 it is 0/0.
        for (int i = 0; i < n; i++) w[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1)));
        return w;
    }

    /// <summary>The first bin of each band, <paramref name="bands"/>+1 values long, spaced by
    /// log frequency between <paramref name="minHz"/> and <paramref name="maxHz"/>. Logarithmic
    /// because pitch is what the eye reads as "one more bar", which is exponential in Hz.
    /// Distinct per band wherever there are enough bins to allow it — a zero-width band is a
    /// bar that never moves.</summary>
    public static int[] BandEdges(int bands, double minHz, double maxHz, int sampleRate, int fftSize)
    {
        var e = new int[bands + 1];
        // This is the width of one bin. At 48000 Hz with 1024 points, that is 46.875 Hz per bin.
        double hz = (double)sampleRate / fftSize;
        int last = fftSize / 2 - 1;
        for (int i = 0; i <= bands; i++)
        {
            double f = minHz * Math.Pow(maxHz / minHz, (double)i / bands);
            // Bin 0 (DC) is never an edge, and no edge passes fftSize/2 − 1. With 48000 Hz and
            // 1024 points, 100 Hz becomes bin 2 and 400 Hz becomes bin 9.
            e[i] = Math.Clamp((int)Math.Round(f / hz), 1, last);
            // Edges that round to the same bin are pushed forward one bin. Near the top they can
            // still collide at last once there are more bands than bins.
            if (i > 0 && e[i] <= e[i - 1]) e[i] = Math.Min(last, e[i - 1] + 1);
        }
        return e;
    }

    /// <summary>
    /// Peak level per band, as 0..1 hearing level.
    ///
    /// Peak rather than mean, because the question is "is something playing in this range",
    /// and a mean over a wide band dilutes one strong partial with everything else in it. The
    /// 4 / N is what makes a full-scale sine into 0 dB, so 1.0 means a tone at the ceiling and
    /// not "whatever this block happened to add up to".
    /// </summary>
    public static void Bands(float[] re, float[] im, int[] edges, float[] into)
    {
        int n = re.Length;
        for (int b = 0; b + 1 < edges.Length && b < into.Length; b++)
        {
            float peak = 0;
            // Every band reads at least one bin, even when its two edges are equal.
            for (int i = edges[b]; i < Math.Max(edges[b] + 1, edges[b + 1]); i++)
            {
                float p = re[i] * re[i] + im[i] * im[i];
                if (p > peak) peak = p;
            }
            // Under a Hann window, a sine of amplitude A peaks near A·N/4 in its bin, so
            // multiplying by 4/N brings it back to A.
            double amp = Math.Sqrt(peak) * 4.0 / n;
            double db  = 20 * Math.Log10(Math.Max(amp, 1e-9));       // -70 dB → 0, so silence sits off the floor
            // For example, −35 dB maps to 0.5, and 0 dB or louder maps to 1.
            into[b] = (float)Math.Clamp((db + 70) / 70, 0, 1);
        }
    }

    /// <summary>
    /// Moves <paramref name="shown"/> towards <paramref name="now"/> in place. Faster up than
    /// down: a beat should jump the bar, and a tone that drops away should take a moment, not
    /// leave a hole where a bar was. Called at the display rate rather than the analysis rate,
    /// so position is a function of time and the drawing keeps moving between analyses.
    /// </summary>
    public static void Smooth(float[] shown, float[] now, float attack = 0.6f, float decay = 0.12f)
    {
        for (int i = 0; i < shown.Length && i < now.Length; i++)
            shown[i] += (now[i] - shown[i]) * (now[i] > shown[i] ? attack : decay);
    }
}
