namespace Galvotra.Diagnostics;

/// <summary>
/// Legacy diagnostic RMS helpers shared by the refactored diagnostics host and tests.
/// </summary>
public static class DiagnosticLegacyRmsCalculator
{
    /// <summary>
    /// Default spectral-window coefficient used by the legacy diagnostic display.
    /// </summary>
    public const double DefaultSpectrumWindowCoefficient = 1.41421356237309515;

    /// <summary>
    /// Calculates an RMS value from a full spectrum using the legacy coefficient-divided window formula.
    /// </summary>
    /// <param name="samples">Measurement samples in the measurement's normal vertical/logarithmic data space.</param>
    /// <param name="windowCoefficient">Legacy spectral-window factor.</param>
    /// <returns>The calculated diagnostic RMS.</returns>
    public static double CalculateSpectrumRms(
        IReadOnlyList<float> samples,
        double windowCoefficient = DefaultSpectrumWindowCoefficient)
    {
        if (samples.Count == 0)
        {
            return 0;
        }

        // A non-positive, NaN or infinite coefficient falls back to the default, so the result is
        // never divided by zero or turned into NaN by a bad argument.
        var divisor = windowCoefficient > 0 && !double.IsNaN(windowCoefficient) && !double.IsInfinity(windowCoefficient)
            ? windowCoefficient
            : DefaultSpectrumWindowCoefficient;
        var accumulated = 0d;
        for (var index = 0; index < samples.Count; index++)
        {
            // Each float product is widened to double when added, so long spectra keep precision
            // in the running sum.
            accumulated += samples[index] * samples[index];
        }

        // The sum of squares is divided by the window coefficient rather than the sample count, so
        // the result grows with spectrum length.
        return Math.Sqrt(accumulated / divisor);
    }

    /// <summary>
    /// Calculates an RMS value over an inclusive-start, exclusive-end spectrum range.
    /// </summary>
    /// <param name="samples">Full measurement spectrum samples.</param>
    /// <param name="startInclusive">First sample index to include.</param>
    /// <param name="endExclusive">First sample index to exclude.</param>
    /// <param name="windowCoefficient">Legacy spectral-window factor.</param>
    /// <returns>The calculated diagnostic RMS.</returns>
    public static double CalculateSpectrumRms(
        float[] samples,
        int startInclusive,
        int endExclusive,
        double windowCoefficient = DefaultSpectrumWindowCoefficient)
    {
        // Out-of-range bounds are clamped, never thrown: a start of -5 on a 10-sample array
        // becomes 0 and an end of 50 becomes 10.
        var normalizedStart = Math.Clamp(startInclusive, 0, samples.Length);
        var normalizedEnd = Math.Clamp(endExclusive, 0, samples.Length);
        if (normalizedEnd <= normalizedStart)
        {
            return 0;
        }

        var divisor = windowCoefficient > 0 && !double.IsNaN(windowCoefficient) && !double.IsInfinity(windowCoefficient)
            ? windowCoefficient
            : DefaultSpectrumWindowCoefficient;
        var accumulated = 0d;
        for (var index = normalizedStart; index < normalizedEnd; index++)
        {
            accumulated += samples[index] * samples[index];
        }

        return Math.Sqrt(accumulated / divisor);
    }

    /// <summary>
    /// Converts measurement spectrum units for display without mutating the hardware snapshot.
    /// </summary>
    /// <param name="record">Measurement snapshot.</param>
    /// <param name="flags">Export/display flags.</param>
    /// <returns>Converted sample copy.</returns>
    public static float[] ConvertSpectrumUnits(MeasurementSamplesRecord record, LegacyProcFlags flags)
    {
        // Without either unit flag the caller gets the record's own array, not a copy, so writing
        // to the result writes to the snapshot.
        if ((flags & (LegacyProcFlags.SpeedSpectra | LegacyProcFlags.ShiftSpectra)) == 0)
        {
            return record.Samples;
        }

        var converted = new float[record.Samples.Length];
        Array.Copy(record.Samples, converted, record.Samples.Length);
        if (converted.Length == 0 || record.UpperFreq <= 0)
        {
            return converted;
        }

        // Bins are spaced so the last sample sits at UpperFreq, e.g. 1000 Hz over 401 samples
        // gives 2.5 Hz per bin.
        var binWidthHz = record.Samples.Length <= 1
            ? 0
            : (double)record.UpperFreq / (record.Samples.Length - 1);
        if (binWidthHz <= 0)
        {
            return converted;
        }

        // The first bin has zero frequency and cannot be divided by omega, so it is zeroed.
        converted[0] = 0;
        for (var index = 1; index < converted.Length; index++)
        {
            // With 2.5 Hz bins, index 4 gives 2π·10/1000 ≈ 0.0628.
            var omega = 2 * Math.PI * binWidthHz * index / 1000.0;
            if (omega <= double.Epsilon)
            {
                converted[index] = 0;
                continue;
            }

            // When both flags are set, the speed conversion is the one applied.
            if ((flags & LegacyProcFlags.SpeedSpectra) != 0)
            {
                converted[index] = (float)(converted[index] / omega);
            }
            else if ((flags & LegacyProcFlags.ShiftSpectra) != 0)
            {
                converted[index] = (float)(converted[index] / (omega * omega));
            }
        }

        return converted;
    }
}
