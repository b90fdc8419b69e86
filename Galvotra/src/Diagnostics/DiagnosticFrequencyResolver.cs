/*
 * Works out the shaft (spin), gear-mesh and transmission frequencies that diagnostic processor
 * scripts use, from a measurement record, a parameter's processor settings and caller-supplied
 * variables. Resolve picks one record, fills a variable dictionary with signal facts and the
 * spectrum's strongest peak, then resolves spin, gear-mesh and transmission frequency in that
 * order, each step able to use the earlier result. The resolved values are written back under
 * every alias name, and the explanations gathered along the way are joined into one comment.
 * BuildScalarFrequencyVariables is a lighter path for a single scalar value, with no samples to
 * inspect.
 */
namespace Galvotra.Diagnostics;

public static class DiagnosticFrequencyResolver
{
    public static DiagnosticFrequencyContext Resolve(
        DiagnosisParameterRecord parameter,
        MeasurementSamplesRecord record,
        double baseValue,
        IReadOnlyDictionary<string, double>? dependencyVariables = null)
    {
        // Wraps the single record in a one-item list so both overloads share the same selection
        // and resolution logic.
        return Resolve(parameter, [record], baseValue, dependencyVariables);
    }

    public static DiagnosticFrequencyContext Resolve(
        DiagnosisParameterRecord parameter,
        IReadOnlyList<MeasurementSamplesRecord> records,
        double baseValue,
        IReadOnlyDictionary<string, double>? dependencyVariables = null)
    {
        // Takes the newest record (by Ts) that has samples. If every record is empty, it falls
        // back to the first record in list order. An empty list yields null and thus
        // DiagnosticFrequencyContext.Empty.
        var record = records
            .OrderByDescending(x => x.Ts)
            .FirstOrDefault(x => x.Samples.Length > 0)
            ?? records.FirstOrDefault();
        if (record == null)
        {
            return DiagnosticFrequencyContext.Empty;
        }

        // Builds the variables in this order: measurement values, the parameter's legacy
        // variables, then the caller's dependency variables. The signal and dominant-peak steps
        // that follow assign through the indexer, so they replace any same-named keys set earlier.
        var variables = DiagnosticHarmonicAnalyzer.BuildMeasurementVariables(record, baseValue);
        DiagnosticParameterDependencyVariables.CopyTo(variables, parameter.LegacyVariables);
        DiagnosticParameterDependencyVariables.CopyTo(variables, dependencyVariables);
        // Every resolver step appends its explanation here. The joined text becomes the context's
        // comment, and a fixed fallback text is used when nothing was added.
        var comments = new List<string>();
        AddSignalVariables(variables, record);
        AddDominantFrequencyVariables(variables, record, comments);

        var scriptContext = ProcessorScriptContext.ForValue(
            baseValue,
            parameter,
            record.Samples.Length,
            variables);
        // The order is required: gear-mesh resolution can derive from the spin frequency, and
        // transmission falls back to gear-mesh, then spin.
        var spinFrequency = ResolveSpinFrequency(parameter, records, record, variables, comments);
        var gearMeshFrequency = ResolveGearMeshFrequency(parameter, records, record, scriptContext, variables, spinFrequency, comments);
        var transmissionFrequency = ResolveTransmissionFrequency(parameter, variables, spinFrequency, gearMeshFrequency, comments);

        // Publishes the resolved frequencies under all alias names, overwriting any input values
        // under those names, so downstream scripts see one consistent set.
        AddFrequencyAliases(variables, spinFrequency, gearMeshFrequency, transmissionFrequency);
        var comment = comments.Count == 0 ? "частоты не определялись" : string.Join("; ", comments);

        return new DiagnosticFrequencyContext(
            spinFrequency,
            gearMeshFrequency,
            transmissionFrequency,
            variables,
            comment);
    }

    public static IReadOnlyDictionary<string, double> BuildScalarFrequencyVariables(
        DiagnosisParameterRecord parameter,
        double value,
        IReadOnlyDictionary<string, double>? dependencyVariables = null)
    {
        // Uses a case-insensitive dictionary, so lookups such as "RPM" and "rpm" hit the same
        // entry.
        var variables = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["targetEntryNo"] = parameter.Processor.TargetEntryNo,
            ["model"] = parameter.Processor.Model,
            ["polyPower"] = parameter.Processor.PolynomialPower
        };
        DiagnosticParameterDependencyVariables.CopyTo(variables, parameter.LegacyVariables);
        DiagnosticParameterDependencyVariables.CopyTo(variables, dependencyVariables);
        // The scalar is treated as a spin frequency only for ScalarFreq processors,
        // slide-frequency parameters or the Slide scheme. Otherwise just the processor settings
        // and copied variables are returned.
        if (parameter.Processor.ProcFlags.HasFlag(LegacyProcFlags.ScalarFreq) ||
            parameter.Kind == DiagnosisParameterKind.SlideFrequency ||
            parameter.Processor.ProcScheme == LegacyProcScheme.Slide)
        {
            // A value of zero or less adds no aliases, because AddFrequencyAliases writes only
            // positive frequencies.
            AddFrequencyAliases(variables, value, null, null);
        }

        return variables;
    }

    /// <summary>
    /// Tries the sources in priority order and returns the first positive one: an rpm variable, an
    /// explicit spin variable, the scalar value (ScalarFreq only), a search inside the spectrum
    /// bounds, then the dominant peak. Returns null when none applies.
    /// </summary>
    private static double? ResolveSpinFrequency(
        DiagnosisParameterRecord parameter,
        IReadOnlyList<MeasurementSamplesRecord> records,
        MeasurementSamplesRecord record,
        IReadOnlyDictionary<string, double> variables,
        ICollection<string> comments)
    {
        if (TryGetPositive(variables, out var rpm, "rpm", "rotationRpm", "speedRpm"))
        {
            // Converts revolutions per minute to Hz, e.g. rpm 1500 gives 25 Hz.
            var frequency = rpm / 60d;
            comments.Add(FormattableString.Invariant($"spinFreq={frequency:G6}Hz из rpm"));
            return frequency;
        }

        if (TryGetPositive(variables, out var spin, "spinFreq", "spinFrequency", "rotationFrequency", "rotationFreq", "rotFreq", "shaftFreq", "speedFreq"))
        {
            comments.Add(FormattableString.Invariant($"spinFreq={spin:G6}Hz из переменных"));
            return spin;
        }

        if (parameter.Processor.ProcFlags.HasFlag(LegacyProcFlags.ScalarFreq) &&
            TryGetPositive(variables, out var scalar, "value", "main", "base"))
        {
            comments.Add(FormattableString.Invariant($"spinFreq={scalar:G6}Hz из скалярного значения"));
            return scalar;
        }

        // For spectra, the left and right bound scripts are evaluated with a base value of 0 to
        // get a search window. The window is only used when both evaluate successfully.
        if (record.AcsType == AcsType.Spectrum)
        {
            var scriptContext = ProcessorScriptContext.ForValue(
                0,
                parameter,
                record.Samples.Length,
                variables);
            var leftResult = DiagnosticProcessorScriptEvaluator.TryEvaluate(
                parameter.Processor.LeftBoundScript,
                scriptContext);
            var rightResult = DiagnosticProcessorScriptEvaluator.TryEvaluate(
                parameter.Processor.RightBoundScript,
                scriptContext);
            if (leftResult.Status == ProcessorScriptStatus.Success &&
                rightResult.Status == ProcessorScriptStatus.Success)
            {
                var frequency = DiagnosticCdpProcessorCompatibility.ResolveSpinFrequency(
                    records,
                    leftResult.Value!.Value,
                    rightResult.Value!.Value,
                    parameter.Processor.ProcFlags,
                    out var calcComment);
                // A result of zero or less from the window search is ignored, and resolution falls
                // through to the dominant peak.
                if (frequency > 0)
                {
                    comments.Add(calcComment);
                    return frequency;
                }
            }

            // Only Unsupported script statuses leave a note; any other non-success status falls
            // through without a comment.
            if (leftResult.Status == ProcessorScriptStatus.Unsupported)
            {
                comments.Add($"LeftBoundScript не применен для calcSpinFreq: {leftResult.Comment}");
            }

            if (rightResult.Status == ProcessorScriptStatus.Unsupported)
            {
                comments.Add($"RightBoundScript не применен для calcSpinFreq: {rightResult.Comment}");
            }
        }

        // dominantFreq is normally set by AddDominantFrequencyVariables, but a caller variable of
        // that name can supply it too.
        if (TryGetPositive(variables, out var dominant, "dominantFreq", "dominantFrequency"))
        {
            comments.Add(FormattableString.Invariant($"spinFreq={dominant:G6}Hz по доминирующему пику"));
            return dominant;
        }

        return null;
    }

    private static double? ResolveGearMeshFrequency(
        DiagnosisParameterRecord parameter,
        IReadOnlyList<MeasurementSamplesRecord> records,
        MeasurementSamplesRecord record,
        ProcessorScriptContext context,
        IReadOnlyDictionary<string, double> variables,
        double? spinFrequency,
        ICollection<string> comments)
    {
        // A gear-mesh script result wins only when it succeeds with a positive value; otherwise
        // variables and then the spin-based derivation are tried.
        var scriptResult = DiagnosticProcessorScriptEvaluator.TryEvaluate(parameter.Processor.GearMeshFrequencyScript, context);
        if (scriptResult.Status == ProcessorScriptStatus.Success &&
            scriptResult.Value.HasValue &&
            scriptResult.Value.Value > 0)
        {
            comments.Add(FormattableString.Invariant($"gearMeshFreq={scriptResult.Value!.Value:G6}Hz из GearMeshFrequencyScript"));
            return scriptResult.Value.Value;
        }

        if (scriptResult.Status == ProcessorScriptStatus.Unsupported)
        {
            comments.Add($"GearMeshFrequencyScript не применен: {scriptResult.Comment}");
        }

        if (TryGetPositive(
                variables,
                out var variableMesh,
                "gearMeshFreq",
                "gearMeshFrequency",
                "fzub",
                "toothFreq",
                "toothFrequency",
                "meshFreq",
                "meshFrequency"))
        {
            comments.Add(FormattableString.Invariant($"gearMeshFreq={variableMesh:G6}Hz из переменных"));
            return variableMesh;
        }

        // The derivation needs a known positive spin and a multiplier above 1. For example, spin
        // 25 Hz with TargetEntryNo 32 gives about 800 Hz.
        var multiplier = ResolveFrequencyMultiplier(parameter);
        if (spinFrequency is > 0 && multiplier is > 1)
        {
            var derived = spinFrequency.Value * multiplier.Value;
            // When the multiplier is a whole number and the record is a spectrum, it is used as a
            // harmonic number for a spectral search near that harmonic. A fractional multiplier
            // such as 2.5 rounds to 3 and fails the 1e-9 check, so only the plain product is used.
            var targetEntryNo = (int)Math.Round(multiplier.Value, MidpointRounding.AwayFromZero);
            if (record.AcsType == AcsType.Spectrum &&
                Math.Abs(targetEntryNo - multiplier.Value) < 1e-9)
            {
                var transmissionFrequency = DiagnosticCdpProcessorCompatibility.ResolveTransmissionFrequency(
                    records,
                    targetEntryNo,
                    spinFrequency.Value,
                    out var transmissionComment);
                if (transmissionFrequency > 0)
                {
                    comments.Add(transmissionComment);
                    return transmissionFrequency;
                }
            }

            // Reached when the spectral search is skipped or finds nothing positive; the
            // arithmetic product is returned as an estimate.
            comments.Add(FormattableString.Invariant($"gearMeshFreq≈{derived:G6}Hz = spinFreq * {multiplier.Value:G6}"));
            return derived;
        }

        return null;
    }

    private static double? ResolveTransmissionFrequency(
        DiagnosisParameterRecord parameter,
        IReadOnlyDictionary<string, double> variables,
        double? spinFrequency,
        double? gearMeshFrequency,
        ICollection<string> comments)
    {
        // An explicit transmission variable overrides everything else.
        if (TryGetPositive(
                variables,
                out var transmission,
                "transmissionFreq",
                "transmissionFrequency",
                "transFreq",
                "transmFreq",
                "tansmFreq",
                "transferFreq",
                "ratioFreq"))
        {
            comments.Add(FormattableString.Invariant($"transmissionFreq={transmission:G6}Hz из переменных"));
            return transmission;
        }

        // The gear ratio is only reported here. It is stored as a variable later, by
        // AddFrequencyAliases.
        if (spinFrequency is > 0 && gearMeshFrequency is > 0)
        {
            var gearRatio = gearMeshFrequency.Value / spinFrequency.Value;
            if (gearRatio > 0)
            {
                comments.Add(FormattableString.Invariant($"gearRatio≈{gearRatio:G6}"));
            }
        }

        // With no explicit value, transmission equals gear-mesh if it is positive, else spin. This
        // can be null when both are unknown.
        return gearMeshFrequency is > 0 ? gearMeshFrequency : spinFrequency;
    }

    /// <summary>
    /// TargetEntryNo takes precedence over Model. A value of 1 or less in either counts as no
    /// multiplier.
    /// </summary>
    private static double? ResolveFrequencyMultiplier(DiagnosisParameterRecord parameter)
    {
        if (parameter.Processor.TargetEntryNo > 1)
        {
            return parameter.Processor.TargetEntryNo;
        }

        if (parameter.Processor.Model > 1)
        {
            return parameter.Processor.Model;
        }

        return null;
    }

    private static double GetBinWidth(int sampleCount, int upperFreq)
    {
        if (sampleCount <= 1 || upperFreq <= 0)
        {
            return 0;
        }

        return (double)upperFreq / (sampleCount - 1);
    }

    private static void AddSignalVariables(IDictionary<string, double> variables, MeasurementSamplesRecord record)
    {
        // Sample rate is the sample count over the duration, e.g. 4096 samples in 2 s gives 2048
        // Hz and a Nyquist value of 1024 Hz. It is skipped for a zero duration or no samples,
        // which would otherwise divide by zero or give zero.
        if (record.Duration > TimeSpan.Zero && record.Samples.Length > 0)
        {
            var sampleRate = record.Samples.Length / record.Duration.TotalSeconds;
            variables["sampleRate"] = sampleRate;
            variables["samplingRate"] = sampleRate;
            variables["sampleFrequency"] = sampleRate;
            variables["samplingFrequency"] = sampleRate;
            variables["nyquist"] = sampleRate / 2d;
            variables["nyquistFreq"] = sampleRate / 2d;
        }

        if (record.UpperFreq > 0)
        {
            variables["upperFreq"] = record.UpperFreq;
            variables["upperFrequency"] = record.UpperFreq;
        }
    }

    private static void AddDominantFrequencyVariables(
        IDictionary<string, double> variables,
        MeasurementSamplesRecord record,
        ICollection<string> comments)
    {
        // Peak detection needs a spectrum with at least two bins and a positive upper frequency to
        // map bin indices to Hz.
        if (record.AcsType != AcsType.Spectrum ||
            record.Samples.Length < 2 ||
            record.UpperFreq <= 0)
        {
            return;
        }

        var dominant = DetectDominantFrequency(record.Samples, record.UpperFreq);
        if (dominant == null)
        {
            return;
        }

        variables["dominantFreq"] = dominant.Frequency;
        variables["dominantFrequency"] = dominant.Frequency;
        variables["dominantIndex"] = dominant.Index;
        variables["dominantAmp"] = dominant.Amplitude;
        variables["dominantAmplitude"] = dominant.Amplitude;
    }

    private static DominantFrequency? DetectDominantFrequency(float[] samples, int upperFreq)
    {
        var maxIndex = -1;
        var maxValue = 0d;
        // Starts at index 1, so bin 0 (the DC component) never counts as the peak. The comparison
        // uses magnitudes, so negative amplitudes count by their size.
        for (var i = 1; i < samples.Length; i++)
        {
            var value = Math.Abs(samples[i]);
            // Uses a strict comparison, so among equal peaks the lowest index is kept.
            if (value <= maxValue)
            {
                continue;
            }

            maxValue = value;
            maxIndex = i;
        }

        // An all-zero spectrum leaves maxIndex at -1 and returns null.
        if (maxIndex <= 0 || maxValue <= 0)
        {
            return null;
        }

        // Maps the index linearly so the last bin equals upperFreq. For example, 401 bins up to
        // 400 Hz and a peak at index 100 gives 100 Hz.
        return new DominantFrequency(
            (double)maxIndex * upperFreq / (samples.Length - 1),
            maxValue,
            maxIndex);
    }

    private static void AddFrequencyAliases(
        IDictionary<string, double> variables,
        double? spinFrequency,
        double? gearMeshFrequency,
        double? transmissionFrequency)
    {
        // Each group is written only for a positive value, so unresolved frequencies leave any
        // existing entries untouched. The rpm aliases are spin × 60.
        if (spinFrequency is > 0)
        {
            var value = spinFrequency.Value;
            variables["spinFreq"] = value;
            variables["spinFrequency"] = value;
            variables["rotationFreq"] = value;
            variables["rotationFrequency"] = value;
            variables["rotFreq"] = value;
            variables["shaftFreq"] = value;
            variables["rpm"] = value * 60d;
            variables["rotationRpm"] = value * 60d;
        }

        if (gearMeshFrequency is > 0)
        {
            var value = gearMeshFrequency.Value;
            variables["gearMeshFreq"] = value;
            variables["gearMeshFrequency"] = value;
            variables["fzub"] = value;
            variables["toothFreq"] = value;
            variables["toothFrequency"] = value;
            variables["meshFreq"] = value;
            variables["meshFrequency"] = value;
        }

        if (transmissionFrequency is > 0)
        {
            var value = transmissionFrequency.Value;
            variables["transmissionFreq"] = value;
            variables["transmissionFrequency"] = value;
            variables["transFreq"] = value;
            variables["transmFreq"] = value;
            variables["tansmFreq"] = value;
            variables["transferFreq"] = value;
        }

        // The ratio is stored only when both frequencies are positive, so the division is never by
        // zero.
        if (spinFrequency is > 0 && gearMeshFrequency is > 0)
        {
            variables["gearRatio"] = gearMeshFrequency.Value / spinFrequency.Value;
        }
    }

    private static bool TryGetPositive(
        IReadOnlyDictionary<string, double> variables,
        out double value,
        params string[] names)
    {
        // Names are checked in order, and the first finite positive value wins. A zero, NaN or
        // infinite value under an earlier name doesn't block a later alias.
        foreach (var name in names)
        {
            if (variables.TryGetValue(name, out value) &&
                !double.IsNaN(value) &&
                !double.IsInfinity(value) &&
                value > 0)
            {
                return true;
            }
        }

        value = 0;
        return false;
    }

    /// <summary>
    /// Holds one spectral peak: its frequency in Hz, its absolute amplitude and its bin index.
    /// </summary>
    private sealed record DominantFrequency(double Frequency, double Amplitude, int Index);
}
