/*
 * Turns a processor record's legacy scheme and flag bits into a list of input requirements, and
 * builds the variable names that diagnostic parameter results are published under for formulas.
 * ProcessorInputPlanner.Build checks manual input first and then dispatches on ProcScheme. User
 * processors fall back to keyword matching on their script and algorithm text.
 * DiagnosticParameterDependencyVariables derives a list of aliases per parameter and writes each
 * calculated state value under every alias into a shared variables dictionary. It also recognises
 * a script result that failed on an "unknown variable" which is still in the pending alias set.
 */
using System.Runtime.InteropServices;

namespace Galvotra.Diagnostics;

public static class ProcessorInputPlanner
{
    /// <summary>
    /// Every branch returns at least one requirement: unknown schemes, and user processors with
    /// nothing parsed, get a single Unknown entry rather than an empty list.
    /// </summary>
    public static IReadOnlyList<ProcessorInputRequirement> Build(ProcessorRecord processor)
    {
        // Manual input takes precedence, so ProcScheme and ProcFlags are not looked at for such
        // processors.
        if (processor.ManualInput)
        {
            return new[]
            {
                new ProcessorInputRequirement(
                    ProcessorInputKind.Manual,
                    ProcessorValueKind.Unknown,
                    ProcessorDirectionMask.None,
                    ProcessorSpectrumMode.Any,
                    true,
                    "ручной ввод")
            };
        }

        // Rms is the only scheme that yields two requirements directly; User can yield up to two,
        // one for the scripts and one for the algorithm.
        return processor.ProcScheme switch
        {
            LegacyProcScheme.Tech or LegacyProcScheme.Scalar => new[] { BuildScalarRequirement(processor.ProcFlags) },
            LegacyProcScheme.SignalRms or LegacyProcScheme.SignalPeak => new[] { BuildSignalRequirement(processor.ProcScheme) },
            LegacyProcScheme.Rms => BuildRmsRequirements(processor.ProcFlags),
            LegacyProcScheme.A or LegacyProcScheme.R or LegacyProcScheme.D or LegacyProcScheme.M or LegacyProcScheme.Excess or LegacyProcScheme.Slide
                => new[] { BuildSpectrumRequirement(processor.ProcFlags, processor.ProcScheme) },
            LegacyProcScheme.User => BuildUserRequirements(processor),
            _ => new[]
            {
                new ProcessorInputRequirement(
                    ProcessorInputKind.Unknown,
                    ProcessorValueKind.Unknown,
                    ProcessorDirectionMask.None,
                    ProcessorSpectrumMode.Any,
                    true,
                    "неизвестная схема обработки")
            }
        };
    }

    /// <summary>
    /// The value kind comes from the ScalarMask bits, and the directions come from the same
    /// direction bits that spectra use. Spectrum mode stays Any because no spectrum is read.
    /// </summary>
    private static ProcessorInputRequirement BuildScalarRequirement(LegacyProcFlags flags)
    {
        return new ProcessorInputRequirement(
            ProcessorInputKind.Scalar,
            GetScalarValueKind(flags),
            GetDirectionMask(flags),
            ProcessorSpectrumMode.Any,
            true,
            "скалярный диагностический параметр");
    }

    /// <summary>
    /// Flags are ignored here: SignalPeak maps to Peak, SignalRms to Vibration, and any direction
    /// is accepted.
    /// </summary>
    private static ProcessorInputRequirement BuildSignalRequirement(LegacyProcScheme scheme)
    {
        return new ProcessorInputRequirement(
            ProcessorInputKind.Signal,
            scheme == LegacyProcScheme.SignalPeak ? ProcessorValueKind.Peak : ProcessorValueKind.Vibration,
            ProcessorDirectionMask.Any,
            ProcessorSpectrumMode.Any,
            true,
            "расчет по сигналу");
    }

    /// <summary>
    /// The scalar-archive requirement comes first in the list and the spectrum one second.
    /// GetSpectrumValueKind gets no scheme here, so its Slide and M overrides never apply and only
    /// the flag bits decide.
    /// </summary>
    private static IReadOnlyList<ProcessorInputRequirement> BuildRmsRequirements(LegacyProcFlags flags)
    {
        ProcessorInputRequirement spectrum = new(
            ProcessorInputKind.Spectrum,
            GetSpectrumValueKind(flags),
            GetDirectionMask(flags),
            GetSpectrumMode(flags),
            true,
            "СКЗ по спектру при отсутствии скалярного архива");

        return new[]
        {
            new ProcessorInputRequirement(
                ProcessorInputKind.Scalar,
                GetScalarValueKind(flags),
                GetDirectionMask(flags),
                ProcessorSpectrumMode.Any,
                true,
                "СКЗ по скалярному архиву"),
            spectrum
        };
    }

    /// <summary>
    /// The scheme is passed through, so Slide and M override the flag-based value kind. The comment
    /// appends the enum name, e.g. "... Slide".
    /// </summary>
    private static ProcessorInputRequirement BuildSpectrumRequirement(LegacyProcFlags flags, LegacyProcScheme scheme)
    {
        return new ProcessorInputRequirement(
            ProcessorInputKind.Spectrum,
            GetSpectrumValueKind(flags, scheme),
            GetDirectionMask(flags),
            GetSpectrumMode(flags),
            true,
            "спектральный параметр " + scheme);
    }

    /// <summary>
    /// The script requirement, if any, is added before the algorithm requirement, giving zero, one
    /// or two entries before the fallback.
    /// </summary>
    private static IReadOnlyList<ProcessorInputRequirement> BuildUserRequirements(ProcessorRecord processor)
    {
        var result = new List<ProcessorInputRequirement>();
        // Either script being non-blank is enough to add the script requirement.
        if (!string.IsNullOrWhiteSpace(processor.DPSetScript)
            || !string.IsNullOrWhiteSpace(processor.MainDPScript))
        {
            result.Add(BuildUserScriptRequirement(processor));
        }

        if (!string.IsNullOrWhiteSpace(processor.Algorithm))
        {
            // The trimmed text is used both for keyword matching and inside the comment.
            string algorithm = processor.Algorithm.Trim();
            result.Add(InferUserRequirementFromText(processor, algorithm, $"пользовательский алгоритм '{algorithm}'"));
        }

        return result.Count > 0
            ? result
            : new[]
            {
                new ProcessorInputRequirement(
                    ProcessorInputKind.Unknown,
                    ProcessorValueKind.Unknown,
                    ProcessorDirectionMask.Any,
                    ProcessorSpectrumMode.Any,
                    true,
                    "пользовательский процессор без разобранных зависимостей")
            };
    }

    /// <summary>
    /// Precedence is spectrum type bits, then scalar or temperature bits, and only then keyword
    /// inference over the script text.
    /// </summary>
    private static ProcessorInputRequirement BuildUserScriptRequirement(ProcessorRecord processor)
    {
        if (RequiresSpectra(processor.ProcFlags))
        {
            return BuildSpectrumRequirement(processor.ProcFlags, processor.ProcScheme) with
            {
                Comment = "пользовательский MainDP/DPSet по спектру"
            };
        }

        if (RequiresScalar(processor.ProcFlags))
        {
            return BuildScalarRequirement(processor.ProcFlags) with
            {
                Comment = "пользовательский MainDP/DPSet по скаляру"
            };
        }

        // Null scripts join as empty strings, so one remaining script is still searched, with a
        // leading or trailing space.
        string source = string.Join(
            ' ',
            processor.MainDPScript,
            processor.DPSetScript);
        return InferUserRequirementFromText(processor, source, "пользовательский MainDP/DPSet");
    }

    /// <summary>
    /// Matching is case-insensitive substring search checked in order: signal, then spectrum, then
    /// scalar. For example "sample_value" becomes Signal because "sample" is tested first, and
    /// "harmonics" becomes Spectrum through "harm".
    /// </summary>
    private static ProcessorInputRequirement InferUserRequirementFromText(ProcessorRecord processor, string text, string comment)
    {
        if (text.Contains("signal", StringComparison.OrdinalIgnoreCase)
            || text.Contains("sample", StringComparison.OrdinalIgnoreCase)
            || text.Contains("peak", StringComparison.OrdinalIgnoreCase))
        {
            // The value kind is always Vibration here, even when the match came from "peak".
            return new ProcessorInputRequirement(
                ProcessorInputKind.Signal,
                ProcessorValueKind.Vibration,
                GetDirectionMask(processor.ProcFlags),
                ProcessorSpectrumMode.Any,
                true,
                comment);
        }

        if (text.Contains("spectrum", StringComparison.OrdinalIgnoreCase)
            || text.Contains("spectr", StringComparison.OrdinalIgnoreCase)
            || text.Contains("rms", StringComparison.OrdinalIgnoreCase)
            || text.Contains("harm", StringComparison.OrdinalIgnoreCase))
        {
            // This is reached only for User processors, so ProcScheme is User and the value kind
            // comes from the Shift/Speed flag bits.
            return BuildSpectrumRequirement(processor.ProcFlags, processor.ProcScheme) with
            {
                Comment = comment
            };
        }

        if (text.Contains("value", StringComparison.OrdinalIgnoreCase)
            || text.Contains("archive", StringComparison.OrdinalIgnoreCase)
            || text.Contains("scalar", StringComparison.OrdinalIgnoreCase))
        {
            return BuildScalarRequirement(processor.ProcFlags) with
            {
                Comment = comment
            };
        }

        // Unlike the unknown-scheme entry in Build, which uses None, this one accepts any
        // direction.
        return new ProcessorInputRequirement(
            ProcessorInputKind.Unknown,
            ProcessorValueKind.Unknown,
            ProcessorDirectionMask.Any,
            ProcessorSpectrumMode.Any,
            true,
            comment + ": источник данных не распознан");
    }

    /// <summary>
    /// Any set bit within TypeMask counts as needing spectra.
    /// </summary>
    private static bool RequiresSpectra(LegacyProcFlags flags)
    {
        return (flags & LegacyProcFlags.TypeMask) != 0;
    }

    /// <summary>
    /// Either a scalar-kind bit or a temperature bit counts as needing a scalar.
    /// </summary>
    private static bool RequiresScalar(LegacyProcFlags flags)
    {
        return (flags & LegacyProcFlags.ScalarMask) != 0
            || (flags & LegacyProcFlags.TempMask) != 0;
    }

    /// <summary>
    /// When several bits are set, Full wins over Rnd, and Rnd over Ord; for example Full|Ord gives
    /// Full.
    /// </summary>
    private static ProcessorSpectrumMode GetSpectrumMode(LegacyProcFlags flags)
    {
        if ((flags & LegacyProcFlags.FullSpectra) != 0)
        {
            return ProcessorSpectrumMode.Full;
        }

        if ((flags & LegacyProcFlags.RndSpectra) != 0)
        {
            return ProcessorSpectrumMode.Envelope;
        }

        if ((flags & LegacyProcFlags.OrdSpectra) != 0)
        {
            return ProcessorSpectrumMode.Ordinary;
        }

        return ProcessorSpectrumMode.Any;
    }

    /// <summary>
    /// Direction bits accumulate, so Vert|Axial gives Vertical|Axial. With no bit set the result
    /// widens to Any instead of staying None.
    /// </summary>
    private static ProcessorDirectionMask GetDirectionMask(LegacyProcFlags flags)
    {
        var result = ProcessorDirectionMask.None;
        if ((flags & LegacyProcFlags.VertSpectra) != 0)
        {
            result |= ProcessorDirectionMask.Vertical;
        }

        if ((flags & LegacyProcFlags.HorzSpectra) != 0)
        {
            result |= ProcessorDirectionMask.Horizontal;
        }

        if ((flags & LegacyProcFlags.AxialSpectra) != 0)
        {
            result |= ProcessorDirectionMask.Axial;
        }

        return result != ProcessorDirectionMask.None
            ? result
            : ProcessorDirectionMask.Any;
    }

    /// <summary>
    /// The default User scheme means neither scheme override applies. Shift is checked before
    /// Speed, so having both gives Displacement.
    /// </summary>
    private static ProcessorValueKind GetSpectrumValueKind(
        LegacyProcFlags flags,
        LegacyProcScheme scheme = LegacyProcScheme.User)
    {
        if (scheme == LegacyProcScheme.Slide)
        {
            return ProcessorValueKind.TransmissionFrequency;
        }

        if (scheme == LegacyProcScheme.M)
        {
            return ProcessorValueKind.Unknown;
        }

        if ((flags & LegacyProcFlags.ShiftSpectra) != 0)
        {
            return ProcessorValueKind.Displacement;
        }

        if ((flags & LegacyProcFlags.SpeedSpectra) != 0)
        {
            return ProcessorValueKind.Vibration;
        }

        return ProcessorValueKind.Unknown;
    }

    /// <summary>
    /// The masked value must equal exactly one named flag; a combination of two scalar bits falls
    /// to the default arm. There TempF is tested before TempC, so both set gives Fahrenheit.
    /// </summary>
    private static ProcessorValueKind GetScalarValueKind(LegacyProcFlags flags)
    {
        return (flags & LegacyProcFlags.ScalarMask) switch
        {
            LegacyProcFlags.ScalarBearingCondition => ProcessorValueKind.BearingCondition,
            LegacyProcFlags.ScalarVibration => ProcessorValueKind.Vibration,
            LegacyProcFlags.ScalarTemp => ProcessorValueKind.TemperatureC,
            LegacyProcFlags.ScalarFreq => ProcessorValueKind.RotationFrequency,
            LegacyProcFlags.ScalarPhase => ProcessorValueKind.Phase,
            LegacyProcFlags.ScalarExcess => ProcessorValueKind.Excess,
            LegacyProcFlags.ScalarPeak => ProcessorValueKind.Peak,
            LegacyProcFlags.ScalarTrend => ProcessorValueKind.Trend,
            _ => (flags & LegacyProcFlags.TempF) != 0 ? ProcessorValueKind.TemperatureF
                : (flags & LegacyProcFlags.TempC) != 0 ? ProcessorValueKind.TemperatureC
                : ProcessorValueKind.Unknown
        };
    }
}

public static class DiagnosticParameterDependencyVariables
{
    /// <summary>
    /// The set is case-insensitive, so an alias shared by several parameters appears once.
    /// </summary>
    public static IReadOnlySet<string> BuildAliasSet(IEnumerable<DiagnosisParameterRecord> parameters)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DiagnosisParameterRecord parameter in parameters)
        {
            foreach (string alias in BuildAliases(parameter))
            {
                result.Add(alias);
            }
        }

        return result;
    }

    public static void AddStateVariables(
        IDictionary<string, double> variables,
        DiagnosisParameterRecord parameter,
        DiagnosticStateRecord state)
    {
        // Only calculated states with a value are published; failed or empty results leave their aliases
        // unset, so a formula that refers to them keeps reporting an unknown variable.
        if (state.Status != DiagnosticStateStatus.Calculated
            || !state.Value.HasValue)
        {
            return;
        }

        // Every alias of the parameter gets the same value, and the indexer overwrites a value
        // that an earlier parameter with the same alias stored.
        double value = state.Value.Value;
        foreach (string alias in BuildAliases(parameter))
        {
            variables[alias] = value;
        }
    }

    /// <summary>
    /// Keys already in destination are overwritten; a null source leaves destination unchanged.
    /// </summary>
    public static void CopyTo(IDictionary<string, double> destination, IReadOnlyDictionary<string, double>? source)
    {
        if (source is null)
        {
            return;
        }

        foreach ((string key, double value) in source)
        {
            destination[key] = value;
        }
    }

    /// <summary>
    /// All three must hold: status Unsupported, a non-empty pending set, and a comment naming an
    /// unknown variable found in that set. The lookup uses the set's own comparer, which is
    /// case-insensitive when the set comes from BuildAliasSet.
    /// </summary>
    public static bool IsWaitingForDependency(
        ProcessorScriptResult result,
        IReadOnlySet<string> pendingAliases,
        out string dependencyAlias)
    {
        dependencyAlias = string.Empty;
        if (result.Status != ProcessorScriptStatus.Unsupported || pendingAliases.Count == 0)
        {
            return false;
        }

        if (!TryGetUnknownVariable(result.Comment, out string variableName))
        {
            return false;
        }

        if (!pendingAliases.Contains(variableName))
        {
            return false;
        }

        dependencyAlias = variableName;
        return true;
    }

    /// <summary>
    /// For Id 7 the fixed aliases are p7, dp7, param7, parameter7 and value7, followed by
    /// identifier forms of names and addresses. Distinct is case-insensitive and keeps the first
    /// spelling.
    /// </summary>
    public static IReadOnlyList<string> BuildAliases(DiagnosisParameterRecord parameter)
    {
        var result = new List<string>
        {
            $"p{parameter.Id}",
            $"dp{parameter.Id}",
            $"param{parameter.Id}",
            $"parameter{parameter.Id}",
            $"value{parameter.Id}"
        };

        AddIdentifierAlias(result, parameter.Name);
        // With a null Name this becomes "dp_", which ToIdentifier trims to the alias "dp".
        AddIdentifierAlias(result, "dp_" + parameter.Name);
        AddIdentifierAlias(result, parameter.Processor.Name);
        AddIdentifierAlias(result, parameter.Processor.ChannelId);
        AddIdentifierAlias(result, parameter.SourceTagAddr);

        return result
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// A null source is treated as empty, and blank identifiers are not added.
    /// </summary>
    private static void AddIdentifierAlias(ICollection<string> aliases, string? source)
    {
        string identifier = ToIdentifier(source ?? string.Empty);
        if (!string.IsNullOrWhiteSpace(identifier))
        {
            aliases.Add(identifier);
        }
    }

    /// <summary>
    /// Letters, digits and underscores are kept, listed separators become underscores, and any
    /// other character is dropped. For example "Temp (C)" gives "Temp_C", and "12 kHz" gives
    /// "12_kHz" and then "dp_12_kHz".
    /// </summary>
    private static string ToIdentifier(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(source.Length);
        foreach (char ch in source.Trim())
        {
            if (char.IsLetterOrDigit(ch) || ch == '_')
            {
                builder.Append(ch);
                continue;
            }

            if (char.IsWhiteSpace(ch) || ch == '-' || ch == '.' || ch == '/' || ch == ':' || ch == ';')
            {
                builder.Append('_');
            }
        }

        // Collapsing runs before trimming, so "-a--b-" becomes "_a__b_", then "_a_b_", then "a_b".
        string result = CollapseUnderscores(builder.ToString()).Trim('_');
        if (result.Length == 0)
        {
            return string.Empty;
        }

        // The "dp_" prefix is added when the result starts with a digit.
        if (char.IsDigit(result[0]))
        {
            result = "dp_" + result;
        }

        return result;
    }

    /// <summary>
    /// A single Replace pass does not reduce runs of three or more; for example "a___b" becomes
    /// "a__b" and needs a second pass to become "a_b".
    /// </summary>
    private static string CollapseUnderscores(string value)
    {
        while (value.Contains("__", StringComparison.Ordinal))
        {
            value = value.Replace("__", "_", StringComparison.Ordinal);
        }

        return value;
    }

    /// <summary>
    /// Takes the text between the case-insensitive prefix and the next apostrophe, so "unknown
    /// variable 'p12' in formula" yields "p12". A missing closing apostrophe makes IndexOf return
    /// -1, and empty quotes make end equal start; both return false.
    /// </summary>
    private static bool TryGetUnknownVariable(string comment, out string variableName)
    {
        variableName = string.Empty;
        const string prefix = "unknown variable '";
        int start = comment.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
        if (start < 0)
        {
            return false;
        }

        start += prefix.Length;
        int end = comment.IndexOf('\'', start);
        if (end <= start)
        {
            return false;
        }

        variableName = comment[start..end];
        return !string.IsNullOrWhiteSpace(variableName);
    }
}
