/*
 * Runs a plan in repeated passes. Each pending enabled parameter is evaluated against its bound
 * input, and a parameter whose script or limit waits for an alias is retried on the next pass.
 * Evaluate finds the binding and rejects manual, missing and mismatched inputs. It then asks
 * ReadValue for the raw value, applies the first script, then the limit scripts, and turns the
 * exceed ratio into a state and a score. Values of finished parameters go into a shared
 * case-insensitive variable table that later scripts read, and the collected states are aggregated
 * into the result.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

/// <summary>
/// Evaluates the enabled parameters of a plan against the bound route inputs. The value of a parameter
/// comes from its input (the latest archive value, a spectrum value of its scheme or algorithm profile,
/// a signal RMS or peak), then goes through MainDP/DPSet (for the User scheme also Algorithm) as a legacy
/// script. The value is compared with the upper limit (HiLimitScript, else HiLimit, else its default): a
/// value above it is a defect with exceed = value / hi; with IsNot the lower limit is the bound and
/// exceed = lo / value. The exceed gives the state by the scale of the technical conclusion (above 1 Low,
/// from 2 Medium, from 3 High) and, times the weight, the severity score. A script that names a parameter
/// not yet evaluated waits until that parameter has its value.
/// </summary>
public static class DiagnosticRuleExecutor
{
    public static DiagnosticExecutionResult Execute(DiagnosticInputSet inputSet, DiagnosisParameterPlan plan)
    {
        ArgumentNullException.ThrowIfNull(inputSet);
        ArgumentNullException.ThrowIfNull(plan);

        // Shared across all parameters and passes; each evaluation works on a copy, so only
        // finished parameters publish values here.
        var variables = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        // Keys compare by reference, so two equal-looking parameter records keep separate states.
        var results = new Dictionary<DiagnosisParameterRecord, DiagnosticStateRecord>(ReferenceEqualityComparer.Instance);
        // Disabled parameters are never evaluated and produce no state.
        var pending = plan.Parameters.Where(x => x.Enabled).ToList();

        // Passes repeat while some parameter got its value; what still waits at the end is evaluated
        // once more without waiting and reports its unknown variable.
        var progress = true;
        while (pending.Count > 0)
        {
            // The wait set is rebuilt from the parameters still pending, so nothing waits for a
            // parameter that has already finished; after a pass without progress an empty set is
            // used instead.
            var waitFor = progress ? DiagnosticParameterDependencyVariables.BuildAliasSet(pending) : new HashSet<string>();
            progress = false;
            // A copy is iterated because finished parameters are removed from pending inside the
            // loop; a parameter finished earlier in the same pass is already visible to later ones
            // through variables.
            foreach (var parameter in pending.ToArray())
            {
                var state = Evaluate(parameter, inputSet, variables, waitFor);
                if (state is null)
                    continue;

                results[parameter] = state;
                // Only parameters with a processor publish variables; the others finish with an
                // Unsupported state and have nothing to share.
                if (parameter.Processor is not null)
                    DiagnosticParameterDependencyVariables.AddStateVariables(variables, parameter, state);
                pending.Remove(parameter);
                progress = true;
            }
        }

        // States follow plan order, not the order in which the passes finished them.
        var states = plan.Parameters.Where(results.ContainsKey).Select(x => results[x]).ToArray();
        var aggregation = DiagnosticStateAggregator.Aggregate(states, 5);
        return new DiagnosticExecutionResult(aggregation.State, states, Aggregation: aggregation);
    }

    /// <summary>
    /// True when the executor computes the profile's value for this input kind.
    /// </summary>
    internal static bool IsSupported(DiagnosticProcessorAlgorithmProfile profile, ProcessorInputRequirement requirement) =>
        requirement.Kind switch
        {
            ProcessorInputKind.Scalar or ProcessorInputKind.Signal or ProcessorInputKind.Manual => true,
            ProcessorInputKind.Spectrum => profile.Kind is DiagnosticProcessorAlgorithmKind.Harmonic or DiagnosticProcessorAlgorithmKind.HarmonicRatio or DiagnosticProcessorAlgorithmKind.UserFunction
                                           || profile.ValueName is "Rms" or "A" or "D" or "R" or "Excess" or "Slide",
            _ => profile.Kind == DiagnosticProcessorAlgorithmKind.UserFunction
        };

    /// <summary>Null when a script waits for a parameter named in <paramref name="waitFor"/>.</summary>
    private static DiagnosticStateRecord? Evaluate(
        DiagnosisParameterRecord parameter,
        DiagnosticInputSet inputSet,
        IReadOnlyDictionary<string, double> dependencies,
        IReadOnlySet<string> waitFor)
    {
        // The binding is looked up by the parameter's route item id first, and only then by its
        // source tag address, trimmed and compared case-insensitively; a parameter with neither
        // matches nothing.
        var binding = inputSet.Bindings.FirstOrDefault(x => parameter.RouteItemId is { } id && x.RouteItem.Id == id)
                      ?? inputSet.Bindings.FirstOrDefault(x => !string.IsNullOrWhiteSpace(parameter.SourceTagAddr)
                                                               && string.Equals(x.RouteItem.TagAddr, parameter.SourceTagAddr.Trim(), StringComparison.OrdinalIgnoreCase));
        var processor = parameter.Processor;
        var kind = binding?.Kind ?? ProcessorInputKind.Unknown;
        // Every outcome is built through this local function, so each state carries the
        // parameter's identity and the route item id (the parameter's, else the binding's, else
        // 0). It also carries kind as it stands at the moment of return, because the variable is
        // captured.
        DiagnosticStateRecord Result(DiagnosticStateStatus status, string comment, double? value = null, DateTimeOffset? ts = null, FaultState state = FaultState.None, double? exceed = null, double? score = null) =>
            new(parameter.RouteItemId ?? binding?.RouteItem.Id ?? 0,
                binding?.RouteItem.TagAddr ?? parameter.SourceTagAddr ?? string.Empty,
                kind,
                binding?.ChannelKey,
                value,
                state,
                status,
                ts,
                comment,
                parameter.Id,
                parameter.Name,
                processor?.Name,
                parameter.Weight,
                exceed,
                score,
                parameter.DefectGroup);

        if (processor is null)
            return Result(DiagnosticStateStatus.Unsupported, "у параметра нет процессора");

        var requirements = processor.GetInputRequirements();
        // A manual requirement wins before any binding is checked, even when a ready binding
        // exists.
        if (requirements.Any(x => x.Kind == ProcessorInputKind.Manual))
        {
            kind = ProcessorInputKind.Manual;
            return Result(DiagnosticStateStatus.ManualInputRequired, "параметр вводится вручную");
        }

        // A User-scheme processor whose inputs are all Unknown, or that has none, reads no input:
        // its value starts at 0 and comes only from a script.
        var userGraph = processor.ProcScheme == LegacyProcScheme.User && requirements.All(x => x.Kind == ProcessorInputKind.Unknown);
        // A private copy, so frequency variables written by ReadValue serve this parameter's
        // scripts without leaking into the shared table.
        var variables = new Dictionary<string, double>(dependencies, StringComparer.OrdinalIgnoreCase);
        double value = 0;
        int? sampleCount = null;
        DateTimeOffset? ts = null;
        var comments = new List<string>();

        if (!userGraph)
        {
            if (binding is null)
            {
                // Without a binding, the kind comes from the first requirement, to tell an
                // unrecognized source (Unsupported) from a known input that is simply absent
                // (MissingData).
                kind = requirements.FirstOrDefault()?.Kind ?? ProcessorInputKind.Unknown;
                return Result(kind == ProcessorInputKind.Unknown ? DiagnosticStateStatus.Unsupported : DiagnosticStateStatus.MissingData,
                    kind == ProcessorInputKind.Unknown ? "источник данных процессора не распознан" : "вход маршрута для параметра не найден");
            }

            if (binding.Status != DiagnosticInputStatus.Ready)
                return Result(binding.Status switch
                {
                    DiagnosticInputStatus.MissingData => DiagnosticStateStatus.MissingData,
                    DiagnosticInputStatus.ManualInputRequired => DiagnosticStateStatus.ManualInputRequired,
                    DiagnosticInputStatus.UnresolvedRouteItem => DiagnosticStateStatus.UnresolvedRouteItem,
                    _ => DiagnosticStateStatus.Unsupported
                }, binding.Comment);

            // The binding's kind must match one of the processor's requirements; a Spectrum
            // binding on a Scalar-only processor is Unsupported.
            var requirement = requirements.FirstOrDefault(x => x.Kind == binding.Kind);
            if (requirement is null)
                return Result(DiagnosticStateStatus.Unsupported, $"вход {binding.Kind} не подходит процессору ({string.Join(", ", requirements.Select(x => x.Kind))})");

            var read = ReadValue(parameter, requirement, binding, variables, comments, out value, out sampleCount, out ts);
            if (read is not null)
                return Result(read.Value.Status, read.Value.Comment, ts: ts);
        }

        // Only the first non-blank of MainDP, DPSet and, for the User scheme, Algorithm is run;
        // any later ones are ignored.
        var script = FirstScript(processor.MainDPScript, processor.DPSetScript, processor.ProcScheme == LegacyProcScheme.User ? processor.Algorithm : null);
        var context = ProcessorScriptContext.ForValue(value, parameter, sampleCount, variables);
        if (script is not null)
        {
            var result = DiagnosticProcessorScriptEvaluator.TryEvaluate(script, context);
            // Returning null leaves the parameter pending for the next pass.
            if (DiagnosticParameterDependencyVariables.IsWaitingForDependency(result, waitFor, out _))
                return null;
            if (result.Status != ProcessorScriptStatus.Success)
                return Result(DiagnosticStateStatus.Unsupported, $"скрипт '{script}' не рассчитан: {result.Comment}", ts: ts);
            value = result.Value!.Value;
            comments.Add($"скрипт {result.Comment}");
            // The context takes the script's result, so the limit scripts below see the
            // transformed value.
            context = context.WithValue(value);
        }
        else if (userGraph)
        {
            return Result(DiagnosticStateStatus.Unsupported, "пользовательский процессор без скриптов и входа", ts: ts);
        }

        // Non-finite values such as NaN or infinity are reported as missing data instead of being
        // compared with limits.
        if (!double.IsFinite(value))
            return Result(DiagnosticStateStatus.MissingData, "значение не является конечным числом", ts: ts);

        // Defaults apply when the parameter has no limit of its own; a successful limit script
        // below overrides either one.
        double? hi = parameter.HiLimit ?? parameter.HiLimitDefault, lo = parameter.LoLimit ?? parameter.LoLimitDefault;
        foreach (var (text, isHi) in new[] { (processor.HiLimitScript, true), (processor.LoLimitScript, false) })
        {
            var limit = DiagnosticProcessorScriptEvaluator.TryEvaluate(text, context);
            if (DiagnosticParameterDependencyVariables.IsWaitingForDependency(limit, waitFor, out _))
                return null;
            // A limit script ending in a status other than Success or Unsupported leaves the limit
            // as it was, with no comment; only Unsupported is noted.
            if (limit.Status == ProcessorScriptStatus.Success)
            {
                if (isHi) hi = limit.Value; else lo = limit.Value;
            }
            else if (limit.Status == ProcessorScriptStatus.Unsupported)
                comments.Add($"уставка '{text}' не рассчитана: {limit.Comment}");
        }

        // With hi = 4 and value 10, exceed is 2.5 (Medium); with IsNot, lo = 6 and value 2 give 3
        // (High). A missing or non-positive bound, or with IsNot a non-positive value, gives no
        // exceed and state None.
        double? exceed = parameter.IsNot
            ? (lo is > 0 && value > 0 ? lo / value : null)
            : (hi is > 0 ? value / hi : null);
        // An exceed of exactly 1 is still None: a value equal to its limit is not a defect.
        var state = exceed switch
        {
            >= 3 => FaultState.High,
            >= 2 => FaultState.Medium,
            > 1 => FaultState.Low,
            _ => FaultState.None
        };
        // Invariant formatting keeps the decimal separator independent of the current culture; the
        // value summary is placed first, ahead of the input and script notes.
        comments.Insert(0, FormattableString.Invariant($"значение {value:G6}, уставки lo={Format(lo)} hi={Format(hi)}{(exceed is null ? string.Empty : $", превышение {exceed:G6}")}"));
        // The score is weight times exceed, so weight 2 and exceed 2.5 give 5; a None state scores
        // 0 even when exceed lies between 0 and 1.
        return Result(DiagnosticStateStatus.Calculated, string.Join("; ", comments), value, ts, state, exceed,
            state == FaultState.None ? 0 : parameter.Weight * exceed!.Value);
    }

    /// <summary>Null on success; otherwise the status and reason why no value was read.</summary>
    private static (DiagnosticStateStatus Status, string Comment)? ReadValue(
        DiagnosisParameterRecord parameter,
        ProcessorInputRequirement requirement,
        DiagnosticInputBinding binding,
        Dictionary<string, double> variables,
        List<string> comments,
        out double value,
        out int? sampleCount,
        out DateTimeOffset? ts)
    {
        // The out values start neutral so that every early return leaves them defined.
        value = 0;
        sampleCount = null;
        ts = null;
        var processor = parameter.Processor!;

        if (requirement.Kind == ProcessorInputKind.Scalar)
        {
            // Only the archive record with the latest timestamp is used.
            var record = binding.ArchiveRecords.OrderByDescending(x => x.Ts).First();
            ts = record.Ts;
            // Parsing is invariant, so '1.5' reads the same under any culture and '1,5' fails as
            // not a number.
            if (!double.TryParse(record.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return (DiagnosticStateStatus.MissingData, $"архивное значение '{record.Value}' не является числом");
            // Frequency variables derived from the scalar are merged into the parameter's copy
            // before its scripts run.
            foreach (var pair in DiagnosticFrequencyResolver.BuildScalarFrequencyVariables(parameter, value, variables))
                variables[pair.Key] = pair.Value;
            comments.Add("скалярный архив");
            return null;
        }

        var selection = DiagnosticLegacySampleSelector.Select(binding, requirement, processor.ProcFlags);
        if (selection.Records.Count == 0)
            return (DiagnosticStateStatus.MissingData, selection.Comment);

        // Only the first selected record supplies the value; all selected records are passed to
        // frequency resolution.
        var newest = selection.Records[0];
        ts = newest.Ts;
        sampleCount = newest.Samples.Length;
        var samples = newest.Samples;

        if (requirement.Kind == ProcessorInputKind.Signal)
        {
            // Peak is used when the scheme is SignalPeak or the requirement asks for a peak,
            // otherwise RMS; samples [3, -4] give peak 4 or RMS sqrt((9 + 16) / 2) ≈ 3.54.
            var signalPeak = processor.ProcScheme == LegacyProcScheme.SignalPeak || requirement.ValueKind == ProcessorValueKind.Peak;
            value = signalPeak ? samples.Max(x => Math.Abs((double)x)) : Math.Sqrt(samples.Sum(x => (double)x * x) / samples.Length);
            comments.Add((signalPeak ? "пик сигнала" : "СКЗ сигнала") + $" по {samples.Length} отсчётам");
            return null;
        }

        // Frequency variables resolved over the selected records are merged before the profile
        // check, so harmonic analysis, bound scripts and later scripts can read them.
        var frequency = DiagnosticFrequencyResolver.Resolve(parameter, selection.Records, 0, variables);
        foreach (var pair in frequency.Variables)
            variables[pair.Key] = pair.Value;
        var profile = DiagnosticProcessorAlgorithmProfiles.Resolve(processor, requirement);
        comments.Add(selection.Comment);
        comments.Add($"профиль {profile.Kind}:{profile.ValueName}");
        // Unlike scalar and signal input, spectrum support depends on the profile.
        if (!IsSupported(profile, requirement))
            return (DiagnosticStateStatus.Unsupported, $"алгоритм {profile.ValueName} по спектру не поддержан: {profile.Comment}");

        if (profile.Kind is DiagnosticProcessorAlgorithmKind.Harmonic or DiagnosticProcessorAlgorithmKind.HarmonicRatio)
        {
            var harmonics = DiagnosticHarmonicAnalyzer.Analyze(parameter, newest, 0, variables, frequency);
            // The harmonic result is looked up by the profile's value name, such as 'h2' or
            // 'h2overh1'.
            if (!harmonics.Variables.TryGetValue(profile.ValueName!, out value))
                return (DiagnosticStateStatus.MissingData, $"{profile.ValueName} не найден: {harmonics.Comment}");
            comments.Add(harmonics.Comment ?? string.Empty);
            return null;
        }

        if (profile.Kind == DiagnosticProcessorAlgorithmKind.UserFunction)
        {
            // A user function on spectrum input starts from the whole-spectrum RMS, which a script
            // may then transform.
            value = DiagnosticLegacyRmsCalculator.CalculateSpectrumRms(samples);
            return null;
        }

        if (profile.ValueName == "Slide")
        {
            // Slide takes the resolved transmission frequency as its value.
            if (frequency.TransmissionFrequency is not { } transmission)
                return (DiagnosticStateStatus.MissingData, "передаточная частота не определена: " + frequency.Comment);
            value = transmission;
            return null;
        }

        // Bound scripts see value 0 and the frequency variables resolved above.
        var context = ProcessorScriptContext.ForValue(0, parameter, sampleCount, variables);
        var left = DiagnosticProcessorScriptEvaluator.TryEvaluate(processor.LeftBoundScript, context);
        var right = DiagnosticProcessorScriptEvaluator.TryEvaluate(processor.RightBoundScript, context);
        var spin = frequency.SpinFrequency ?? 0;
        // The ROI is used only when both bounds evaluate; a single failed bound falls back to
        // whole-spectrum behaviour.
        var hasRoi = left.Status == ProcessorScriptStatus.Success && right.Status == ProcessorScriptStatus.Success;

        if (profile.ValueName == "Rms")
        {
            var rms = hasRoi ? DiagnosticCdpProcessorCompatibility.TryCalculateRmsInRoi(newest, left.Value!.Value, right.Value!.Value, processor.ProcFlags, spin) : null;
            // Falls back to whole-spectrum RMS when there is no ROI or the ROI calculation returns
            // null.
            value = rms?.PeakAmplitude ?? DiagnosticLegacyRmsCalculator.CalculateSpectrumRms(samples);
            comments.Add(rms?.Comment ?? "СКЗ по всему спектру");
            return null;
        }

        // A, D, R and Excess: the CDP peak in the ROI; without bounds the peak amplitude is the spectrum maximum.
        if (!hasRoi)
        {
            // R and Excess need an ROI and fail without one, while A and D take the spectrum
            // maximum.
            if (profile.ValueName is "R" or "Excess")
                return (DiagnosticStateStatus.Unsupported, $"для {profile.ValueName} нужны границы ROI: {left.Comment}; {right.Comment}");
            value = samples.Max(x => (double)x);
            comments.Add("максимум спектра (границы ROI не заданы)");
            return null;
        }

        // A missing maxSpeed variable is passed as 0.
        var maxSpeed = variables.TryGetValue("maxSpeed", out var speed) ? speed : 0;
        // Rounded spectra use the envelope peak search and other modes use the ordinary one; an
        // unknown gear-mesh frequency is passed as 0.
        var peak = newest.AcsMode == AcsMode.Rounded
            ? DiagnosticCdpProcessorCompatibility.TryCalculateEnvelopePeakInRoi(newest, left.Value!.Value, right.Value!.Value, processor.ProcFlags, spin, frequency.GearMeshFrequency ?? 0, maxSpeed)
            : DiagnosticCdpProcessorCompatibility.TryCalculateOrdinaryPeakInRoi(newest, left.Value!.Value, right.Value!.Value, processor.ProcFlags, spin, frequency.GearMeshFrequency ?? 0, maxSpeed);
        if (peak is null)
            return (DiagnosticStateStatus.MissingData, $"пик в ROI не рассчитан (режим {newest.AcsMode}, spinFreq={spin:G6}): {frequency.Comment}");
        // R and Excess take the peak ratio; A and D take the peak amplitude.
        value = profile.ValueName is "R" or "Excess" ? peak.PeakRatio : peak.PeakAmplitude;
        comments.Add(peak.Comment);
        return null;
    }

    /// <summary>
    /// Null when every script is null, empty or whitespace.
    /// </summary>
    private static string? FirstScript(params string?[] scripts) => scripts.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

    /// <summary>
    /// A missing limit prints as '-'.
    /// </summary>
    private static string Format(double? value) => value?.ToString("G6", CultureInfo.InvariantCulture) ?? "-";
}
