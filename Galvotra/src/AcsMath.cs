using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Common.Utils;

namespace Galvotra;

public static class AcsMath
{
   /// <summary>
   ///  Установить производные для векторов, меньших размера значений <paramref name="src"> (нулевую производную для 0-го значения, производную 2-го значения для последнего значения)
   /// </summary>
   /// <param name="src"></param>
   /// <param name="dst"></param>
   /// <param name="state"></param>
   /// <param name="dt"></param>
   /// <exception cref="ArgumentException"></exception>
   public static void Derivative(ReadOnlySpan<float> src, Span<float> dst,ref DerivativeState state, double dt)
   {
      if (src.Length != dst.Length)
         throw new ArgumentException("dst must have same length as src", "dst");

      var lastIndex = src.Length - 1;
      if (lastIndex < 2)
         throw new ArgumentException("src is too small for differentiation", "src");

      // The first sample is differenced against the value carried from the previous block, so
      // consecutive blocks join without a jump; a fresh zero state treats the preceding sample as
      // 0.
      dst[0] = (float)((src[0] - state.Start1R) / dt);
      
      for (int i = 1; i < lastIndex; i++)
         dst[i] = (float)((src[i] - src[i - 1]) / dt);
      
      // The loop stops one short; the last slot is differenced against its predecessor here.
      dst[lastIndex] = (float)((src[lastIndex] - src[lastIndex - 1]) / dt);

      // Stores the last sample, because the next block's first difference is taken against it.
      state.Start1R = src[lastIndex];
   }

   /// <summary>
   /// Установить интегрирование для векторов, меньших размера значений <paramref name="src"> 
   /// </summary>
   /// <param name="src"></param>
   /// <param name="dst"></param>
   /// <param name="state"></param>
   /// <param name="dt"></param>
   /// <exception cref="ArgumentException"></exception>
   public static void Integrate(ReadOnlySpan<float> src, Span<float> dst, ref IntegrateState state, double dt)
   {
      if (src.Length != dst.Length)
         throw new ArgumentException("dst must have same length as src", "dst");

      var lastIndex = src.Length - 1;
      if (lastIndex < 2)
         throw new ArgumentException("src is too small for integration", "src");

      // Running sum continues from the previous block's carried total, so the integral is
      // cumulative across calls.
      dst[0] = (float)(src[0] * dt + state.SumR1);
      for (int i = 1; i < lastIndex; i++)
         dst[i] = (float) (src[i] * dt + dst[i - 1]);

      // The loop stops one short; the final sample is added to the running sum here.
      dst[lastIndex] = (float)(src[lastIndex] * dt + dst[lastIndex - 1]);

      // The carry is taken before Center runs, so the next block continues the raw, uncentred sum.
      state.SumR1 = dst[lastIndex];
      Center(dst);
      
   }

   /// <summary>
   /// Установить "псевдоинтегрирование" спектра 
   /// </summary>
   /// <param name="src"></param>
   /// <param name="dst"></param>
   /// <param name="upperFreq"></param>
   /// <exception cref="ArgumentException"></exception>
   /// <exception cref="ArgumentOutOfRangeException"></exception>
   public static void PseudoIntegrateSpectrumLinear(ReadOnlySpan<float> src, Span<float> dst, float upperFreq, bool twice)
   {
      if (src.Length != dst.Length)
         throw new ArgumentException("dst must have same length as src", "dst");
      
      ArgumentOutOfRangeException.ThrowIfNegativeOrZero(upperFreq);

      // Bin spacing: for example upperFreq 1000 over 500 bins gives a step of 2 per bin.
      float step = upperFreq / src.Length;

      // Angular step divided by 1000, so with step 2 w is about 0.01257; each bin divides by its
      // own multiple of w.
      float w = (float) (2 * MathF.PI * step / 1000d);
      float f = w;
      // Bin 0 would divide by zero frequency, so it is forced to 0 instead.
      dst[0] = 0;
      if (twice)
      {
         for (var i = 1; i < src.Length; i++)
         {
            // seconds per kilo-herz
            dst[i] = src[i] / (f * f);
            
            // f grows by accumulation, so for long spans float rounding builds up from bin to bin.
            f += w;
         }
      }
      else
      {
         for (var i = 1; i < src.Length; i++)
         {
            // seconds per kilo-herz
            dst[i] = src[i] / f;
            
            f += w;
         }
      }
   }

   
   /// <summary>
   /// Log-scale variant: dividing by f (or f squared) becomes adding log10(f) (or twice it), so src
   /// is expected in log units. No 1000 divisor here, unlike the linear version.
   /// </summary>
   public static void PseudoIntegrateSpectrumLog10(ReadOnlySpan<float> src, Span<float> dst, float upperFreq, bool twice)
   {
      if (src.Length != dst.Length)
         throw new ArgumentException("dst must have same length as src", "dst");
      
      ArgumentOutOfRangeException.ThrowIfNegativeOrZero(upperFreq);

      float step = upperFreq / src.Length;
      float w = (float) (2 * MathF.PI * step);
      
      float f = w;
      dst[0] = 0;
      
      if (twice)
      {
         for (var i = 1; i < src.Length; i++)
         {
            dst[i] = src[i] + 2*(float)Math.Log10(f);
            f += w;
         }
      }
      else
      {
         for (var i = 1; i < src.Length; i++)
         {
            dst[i] = src[i] + (float)Math.Log10(f);
            
            f += w;
         }
      }
      
   }

   
   /// <summary>
   /// отцентровать массив вокруг нуля
   /// </summary>
   /// <param name="range"></param>
   public static void Center(Span<float> range)
   {
      if (range.Length <= 0)
         return;

      // Shifts by the midpoint of the range, not the mean, so min and max end up symmetric around
      // zero.
      var min = range.Min();
      var max = range.Max();
      var avg = (min + max) / 2;

      // Subtract average, pointer-style
      for (var i = 0; i < range.Length; i++)
         range[i] -= avg;

   }
   
    public static FftResult CalculateFFT(IEnumerable<float> values,
        float sampleRate,
        int spcLength,
        WindowType windowType = WindowType.Hann,
        float? fMax = null,
        bool normalize = true,
        bool center = true)     // subtract DC
   {
       if (values == null || !values.Any())
           throw new ArgumentException("Input values array is empty or null.");

       if (sampleRate <= 0)
           throw new ArgumentException("sampleRate must be > 0.");

       if (spcLength < 2)
           throw new ArgumentException("spcLength must be >= 2.");

       // Effective FFT length (power of two <= spcLength and <= available samples)

       int n = PrevPowerOfTwo(Math.Min(spcLength, values.Count()));
       if (n < 2)
           throw new ArgumentException("Effective FFT length is too small.");

       // Take exactly n samples (no repeated zero padding)
       var samplesArray = new float[n];
       // Copies from an array directly; other sequences are read again via Take.
       if (values is float[] array)
       {
           Array.Copy(array,samplesArray, n);
       }
       else
       {
           var range = values.Take(n).ToArray();
           samplesArray = range;
       }



       // Remove DC (optional but typical for most workflows)
       if (center)
       {
           // Mean is taken over the n samples actually used, before windowing, so the window does
           // not reintroduce a DC offset.
           float avg = samplesArray.Average();
           for (int i = 0; i < n; i++)
               samplesArray[i] -= avg;
       }

       // Apply window (normalized)
       ApplyWindow(samplesArray, windowType);

       var complex = new Complex[n];
       for (int i = 0; i < n; i++)
           complex[i] = new Complex(samplesArray[i], 0);

       // In-place FFT (your Cooley–Tukey implementation)
       FFT(complex);

       // Build one-sided spectrum: 0..n/2 (Nyquist included if n is even)
       int m = n / 2 + 1;

       var amplitudes = new float[m];
       var phases = new float[m];
       var freqs = new float[m];

       // Normalization: amplitude ≈ (2/N) * |X[k]| for k in [1, N/2), and (1/N) for DC and Nyquist
       float invN = normalize ? (1.0f / n) : 1.0f;

       for (int k = 0; k < m; k++)
       {
           float re = (float)complex[k].Real;
           float im = (float)complex[k].Imaginary;

           float mag = MathF.Sqrt(re * re + im * im);

           if (normalize)
           {
               // n is always a power of two of at least 2, so the Nyquist bin n/2 always exists
               // and is scaled by 1/N like DC.
               if (k == 0 || (n % 2 == 0 && k == n / 2))
                   mag *= invN;      // DC or Nyquist
               else
                   mag *= 2f * invN; // doubled for one-sided
           }

           amplitudes[k] = mag;
           phases[k] = MathF.Atan2(im, re);
           // Bin frequency, for example sampleRate 1000 with n 1024 gives about 0.977 per bin.
           freqs[k] = k * sampleRate / n;
       }

       // Optional frequency filter
       float fMaxVal = fMax.HasValue
           ? MathF.Max(0f, MathF.Min(fMax.Value, sampleRate / 2f))
           : (sampleRate / 2f);

       int cut = Array.FindIndex(freqs, f => f > fMaxVal);
       if (cut < 0) cut = m;   // no frequency exceeds fMaxVal → keep everything
       // At least the DC bin is always kept, even when fMax is 0.
       cut = Math.Max(1, cut);

       // Trim to cut
       if (cut != m)
       {
           Array.Resize(ref freqs, cut);
           Array.Resize(ref amplitudes, cut);
           Array.Resize(ref phases, cut);
       }

       var r = new FftResult()
       {
          PhaseFreq = freqs,
          PhaseAmpl = amplitudes,
          Phase = phases
       };
      return r;
   }

   private static int PrevPowerOfTwo(int n)
   {
       if (n < 1) return 1;
       int p = 1;
       while ((p << 1) <= n) p <<= 1;
       return p;
   }
   
   private static void ApplyWindow(float[] data, WindowType windowType)
    {
        switch (windowType)
        {
            case WindowType.Hann:
                int N = data.Length;
                for (int i = 0; i < N; i++)
                    data[i] *= 0.5f * (1f - MathF.Cos(2f * MathF.PI * i / (N - 1)));
                break;
            case WindowType.Rect:
                break;
            default:
                throw new ArgumentException($"Unsupported window type {windowType}", nameof(windowType));
        }
    }

    // --- FFT ---

    public static void FFT(Complex[] x)
    {
        int n = x.Length;
        if (n <= 1) return;

        // The iterative radix-2 loop needs input in bit-reversed order; it assumes x.Length is a
        // power of two.
        BitReverse(x);

        for (int len = 2; len <= n; len <<= 1)
        {
            float angle = -2f * MathF.PI / len;
            Complex wlen = Complex.FromPolarCoordinates(1, angle);

            for (int i = 0; i < n; i += len)
            {
                Complex w = Complex.One;
                for (int j = 0; j < len / 2; j++)
                {
                    Complex u = x[i + j];
                    Complex v = x[i + j + len / 2] * w;
                    x[i + j] = u + v;
                    x[i + j + len / 2] = u - v;
                    w *= wlen;
                }
            }
        }
    }

    private static void BitReverse(Complex[] x)
    {
        int n = x.Length;
        // Math.Log on doubles; for a power of two this is expected to give the exact exponent, but
        // a rounding error would change every reversal.
        int logN = (int)Math.Log(n, 2);

        for (int i = 0; i < n; i++)
        {
            int j = ReverseBits(i, logN);
            // Swaps each pair once; without j > i each pair would be swapped back.
            if (j > i)
                (x[i], x[j]) = (x[j], x[i]);
        }
    }

    private static int ReverseBits(int n, int bits)
    {
        int r = 0;
        for (int i = 0; i < bits; i++)
        {
            r = (r << 1) | (n & 1);
            n >>= 1;
        }
        return r;
    }

    public struct DerivativeState
    {
        public double Start1R;

        public DerivativeState(double start1R)
        {
            Start1R = start1R;
        }
    }

    public struct IntegrateState
    {
        public double SumR1;

        public IntegrateState(double sumR1)
        {
            SumR1 = sumR1;
        }
    }

    public readonly record struct FftResult(float[] PhaseFreq, float[] PhaseAmpl, float[] Phase);

    public enum WindowType
    {
        Hann = 0,
        Rect = 1,
    }

}
