/*
 * Checks how far a legacy diagnosis-parameter export can be handled by the current script
 * evaluator and algorithm profiles, without any real signal data. The batch's parameter tree is
 * flattened. Each parameter then gets a probe context built from a fixed table of sample values,
 * plus the value 1 for every name by which any parameter in the batch can be referenced. Each
 * non-blank script is trial-evaluated against that context. Unsupported scripts, unrecognized
 * algorithms and unrecognized input sources become issues, and the report also carries parameter,
 * script and algorithm counts.
 */
namespace Galvotra.Diagnostics;

public static class DiagnosticLegacyCompatibilityAnalyzer
{
    /// <summary>
    /// Built once when the type initializes; BuildScriptProbeContext copies it per parameter, so
    /// per-parameter additions never change this shared table.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, double> ProbeVariables = BuildProbeVariables();

    public static DiagnosticLegacyCompatibilityReport Analyze(LegacyDiesDiagnosisParameterExport export)
    {
        ArgumentNullException.ThrowIfNull(export);
        // The export is converted into a batch first, so both overloads run the same analysis.
        return Analyze(LegacyDiesDiagnosisParameterImporter.BuildBatch(export));
    }

    public static DiagnosticLegacyCompatibilityReport Analyze(DiagnosisParameterImportBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // Materialized because the lazy, recursive Flatten result is walked twice: once for
        // dependency names and once for the analysis loop.
        var parameters = Flatten(batch.Parameters).ToArray();
        // Built from the whole flattened set before the loop, so a script can reference a
        // parameter that appears later in the order.
        var dependencyVariables = BuildDependencyProbeVariables(parameters);
        var issues = new List<DiagnosticLegacyCompatibilityIssue>();
        var scriptCount = 0;
        var algorithmCount = 0;

        foreach (var parameter in parameters)
        {
            var context = BuildScriptProbeContext(parameter, dependencyVariables);
            foreach (var script in EnumerateScripts(parameter.Processor))
            {
                scriptCount++;
                // Only the Unsupported status is reported here; any other status produces no
                // issue.
                var result = DiagnosticProcessorScriptEvaluator.TryEvaluate(script.Expression, context);
                if (result.Status == ProcessorScriptStatus.Unsupported)
                    issues.Add(BuildIssue(
                        DiagnosisParameterImportIssueSeverity.Warning,
                        "legacy.script.unsupported",
                        $"Legacy-скрипт {script.Field} пока не поддержан: {result.Comment}",
                        parameter,
                        script.Field,
                        script.Expression));
            }

            // An algorithm is counted only when its text is non-blank, whether or not an issue
            // follows.
            if (!string.IsNullOrWhiteSpace(parameter.Processor.Algorithm))
            {
                algorithmCount++;
                AnalyzeAlgorithm(parameter, context, issues);
            }

            var requirements = parameter.Processor.GetInputRequirements();
            // Reported as Info, and skipped for User-scheme parameters that carry computation
            // text. For example, a User parameter with a MainDPScript and only Unknown
            // requirements gets no issue, while the same parameter with a recognized requirement
            // beside an Unknown one does.
            if (requirements.Any(x => x.Kind == ProcessorInputKind.Unknown) && !IsUserDependencyGraphParameter(parameter, requirements))
                issues.Add(BuildIssue(
                    DiagnosisParameterImportIssueSeverity.Info,
                    "legacy.input.unknown",
                    "Источник данных пользовательского процессора пока не распознан по скриптам/флагам.",
                    parameter,
                    "ProcFlags/ProcScheme"));
        }

        return new DiagnosticLegacyCompatibilityReport(
            parameters.Length,
            scriptCount,
            algorithmCount,
            issues);
    }

    /// <summary>
    /// True only when the scheme is User, at least one of MainDPScript, DPSetScript or Algorithm
    /// has text, and the requirements are empty or all Unknown.
    /// </summary>
    private static bool IsUserDependencyGraphParameter(DiagnosisParameterRecord parameter, IReadOnlyList<ProcessorInputRequirement> requirements)
    {
        if (parameter.Processor.ProcScheme != LegacyProcScheme.User)
            return false;
        var hasUserComputationText = !string.IsNullOrWhiteSpace(parameter.Processor.MainDPScript)
            || !string.IsNullOrWhiteSpace(parameter.Processor.DPSetScript)
            || !string.IsNullOrWhiteSpace(parameter.Processor.Algorithm);
        if (!hasUserComputationText)
            return false;
        return requirements.Count == 0 || requirements.All(x => x.Kind == ProcessorInputKind.Unknown);
    }

    private static void AnalyzeAlgorithm(
        DiagnosisParameterRecord parameter,
        ProcessorScriptContext context,
        List<DiagnosticLegacyCompatibilityIssue> issues)
    {
        var processor = parameter.Processor;
        var algorithm = processor.Algorithm!;
        if (string.IsNullOrWhiteSpace(algorithm))
            return;

        // A User-scheme algorithm is treated as a script and evaluated with the same probe
        // context; profile resolution is not attempted for it.
        if (processor.ProcScheme == LegacyProcScheme.User)
        {
            var result = DiagnosticProcessorScriptEvaluator.TryEvaluate(algorithm, context);
            if (result.Status == ProcessorScriptStatus.Unsupported)
                issues.Add(BuildIssue(
                    DiagnosisParameterImportIssueSeverity.Warning,
                    "legacy.algorithmScript.unsupported",
                    $"UserDP Algorithm пока не поддержан как legacy-скрипт: {result.Comment}",
                    parameter,
                    "Algorithm",
                    algorithm));
            return;
        }

        // Picks the first required input, else the first input of any kind, else a synthetic
        // required Unknown/Any placeholder, so Resolve always receives a requirement.
        var requirement = processor.GetInputRequirements().FirstOrDefault(x => x.IsRequired)
            ?? processor.GetInputRequirements().FirstOrDefault()
            ?? new ProcessorInputRequirement(
                ProcessorInputKind.Unknown,
                ProcessorValueKind.Unknown,
                ProcessorDirectionMask.Any,
                ProcessorSpectrumMode.Any,
                true,
                "diagnostic compatibility probe");
        var profile = DiagnosticProcessorAlgorithmProfiles.Resolve(processor, requirement);
        // Only a fallback taken after an unrecognized hint is reported; every other resolution
        // passes silently.
        if (profile.Resolution == DiagnosticProcessorAlgorithmResolution.FallbackAfterUnrecognizedHint)
            issues.Add(BuildIssue(
                DiagnosisParameterImportIssueSeverity.Warning,
                "legacy.algorithm.unrecognized",
                $"Algorithm не распознан как встроенный профиль и будет рассчитан через fallback: {profile.Comment}",
                parameter,
                "Algorithm",
                algorithm));
    }

    private static ProcessorScriptContext BuildScriptProbeContext(
        DiagnosisParameterRecord parameter,
        IReadOnlyDictionary<string, double> dependencyVariables)
    {
        // The copy is case-insensitive, and dependency names overwrite built-in probes with the
        // same key. A parameter named "peak" turns its value from 2 into 1, while one named "rms"
        // leaves it at 1.
        var variables = new Dictionary<string, double>(ProbeVariables, StringComparer.OrdinalIgnoreCase);
        foreach (var variable in dependencyVariables)
            variables[variable.Key] = variable.Value;

        return ProcessorScriptContext.ForValue(
            1.0,
            parameter,
            8,
            variables);
    }

    private static IReadOnlyDictionary<string, double> BuildDependencyProbeVariables(IReadOnlyList<DiagnosisParameterRecord> parameters)
    {
        // Every alias maps to 1, so aliases repeated across parameters collapse into one entry.
        // For example, parameter Id 5 named "Shaft" adds p5, dp5, param5, value5 and Shaft.
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in parameters)
        {
            AddIfNotEmpty(values, $"p{parameter.Id}", 1);
            AddIfNotEmpty(values, $"dp{parameter.Id}", 1);
            AddIfNotEmpty(values, $"param{parameter.Id}", 1);
            AddIfNotEmpty(values, $"value{parameter.Id}", 1);
            AddIfNotEmpty(values, parameter.Name, 1);
            AddIfNotEmpty(values, parameter.Processor.Name, 1);
            AddIfNotEmpty(values, parameter.Processor.ChannelId, 1);
        }

        return values;
    }

    private static IReadOnlyDictionary<string, double> BuildProbeVariables()
    {
        // Case-insensitive keys, so "Fzub" and "fzub" are one entry (both 80), while "Fo" and "F0"
        // stay distinct keys. Every value here is nonzero.
        var values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase)
        {
            ["value"] = 1,
            ["x"] = 1,
            ["main"] = 1,
            ["base"] = 1,
            ["rms"] = 1,
            ["peak"] = 2,
            ["mean"] = 1,
            ["sum"] = 3,
            ["spinFreq"] = 10,
            ["spinFrequency"] = 10,
            ["rotationFreq"] = 10,
            ["rpm"] = 600,
            ["gearMeshFreq"] = 80,
            ["gearMeshFrequency"] = 80,
            ["fzub"] = 80,
            ["transmissionFreq"] = 5,
            ["dominantFreq"] = 10,
            ["harmonicSum"] = 3,
            ["harmonicRms"] = 2,
            ["maxHarmonic"] = 3,
            ["maxHarmonicAmp"] = 3,
            ["h1"] = 1,
            ["h2"] = 2,
            ["h3"] = 3,
            ["h2overh1"] = 2,
            ["h3overh1"] = 3,
            ["Smax"] = 100,
            ["Fo"] = 10,
            ["F0"] = 10,
            ["Fzub"] = 80,
            ["Fзуб"] = 80
        };

        // Because the comparer ignores case, H{i} and h{i} share one key with value i. For
        // example, h3 is rewritten to 3, matching the literal above, and the keys run up to H32.
        for (var i = 1; i <= 32; i++)
        {
            values[$"H{i}"] = i;
            values[$"h{i}"] = i;
        }

        // TryAdd keeps every value set above; only target names not already present are added,
        // with value 1.
        foreach (var name in DiagnosticLegacyTargetVariables.KnownNames)
            values.TryAdd(name, 1);

        return values;
    }

    /// <summary>
    /// Yields the non-blank scripts in a fixed order. The field name doubles as the issue's field
    /// text.
    /// </summary>
    private static IEnumerable<(string Field, string Expression)> EnumerateScripts(ProcessorRecord processor)
    {
        if (!string.IsNullOrWhiteSpace(processor.MainDPScript))
            yield return ("MainDPScript", processor.MainDPScript!);
        if (!string.IsNullOrWhiteSpace(processor.DPSetScript))
            yield return ("DPSetScript", processor.DPSetScript!);
        if (!string.IsNullOrWhiteSpace(processor.LoLimitScript))
            yield return ("LoLimitScript", processor.LoLimitScript!);
        if (!string.IsNullOrWhiteSpace(processor.HiLimitScript))
            yield return ("HiLimitScript", processor.HiLimitScript!);
        if (!string.IsNullOrWhiteSpace(processor.LeftBoundScript))
            yield return ("LeftBoundScript", processor.LeftBoundScript!);
        if (!string.IsNullOrWhiteSpace(processor.RightBoundScript))
            yield return ("RightBoundScript", processor.RightBoundScript!);
        if (!string.IsNullOrWhiteSpace(processor.GearMeshFrequencyScript))
            yield return ("GearMeshFrequencyScript", processor.GearMeshFrequencyScript!);
    }

    /// <summary>
    /// Depth-first pre-order: each parameter, then its main parameter's subtree, then its
    /// sub-parameters. A record reachable along two paths is yielded, and therefore analyzed,
    /// twice.
    /// </summary>
    private static IEnumerable<DiagnosisParameterRecord> Flatten(IEnumerable<DiagnosisParameterRecord> parameters)
    {
        foreach (var parameter in parameters)
        {
            yield return parameter;
            if (parameter.MainParameter is not null)
            {
                foreach (var child in Flatten([parameter.MainParameter]))
                    yield return child;
            }

            foreach (var child in Flatten(parameter.SubParameters))
                yield return child;
        }
    }

    /// <summary>
    /// The expression is left null for issues that are not tied to a script, such as an unknown
    /// input source.
    /// </summary>
    private static DiagnosticLegacyCompatibilityIssue BuildIssue(
        DiagnosisParameterImportIssueSeverity severity,
        string code,
        string message,
        DiagnosisParameterRecord parameter,
        string field,
        string? expression = null)
    {
        return new DiagnosticLegacyCompatibilityIssue(
            severity,
            code,
            message,
            parameter.Id,
            parameter.Name,
            parameter.Processor.Name,
            field,
            expression);
    }

    private static void AddIfNotEmpty(IDictionary<string, double> variables, string? name, double value)
    {
        // Names are trimmed before storing, so " Shaft " and "Shaft" become one key, and a later
        // call with the same key overwrites the earlier value.
        if (!string.IsNullOrWhiteSpace(name))
            variables[name.Trim()] = value;
    }
}
