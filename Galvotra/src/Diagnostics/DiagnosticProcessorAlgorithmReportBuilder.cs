/*
 * Builds a per-plan report of how each processor's Algorithm text resolves, using the same profile
 * resolution and support check as the executor.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Resolves the algorithm profile of every parameter of a plan for its first required input, as the rule
/// executor does, and counts recognized, fallback and unsupported profiles.
/// </summary>
public static class DiagnosticProcessorAlgorithmReportBuilder
{
    public static DiagnosticProcessorAlgorithmPlanReport Build(DiagnosisParameterPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // Parameters without a processor are left out, whatever their Enabled flag, so the total
        // counts only parameters that have a processor.
        var usages = plan.Parameters
            .Where(x => x.Processor is not null)
            .Select(x => BuildUsage(x, x.Processor!))
            .ToArray();

        // The three counts do not overlap: an unsupported usage is counted only as unsupported
        // even if it is also a fallback, so recognized, fallback and unsupported add up to the
        // total.
        return new DiagnosticProcessorAlgorithmPlanReport(
            usages.Length,
            usages.Count(x => !x.IsFallback && !x.IsUnsupported),
            usages.Count(x => x.IsFallback && !x.IsUnsupported),
            usages.Count(x => x.IsUnsupported),
            usages);
    }

    private static DiagnosticProcessorAlgorithmUsage BuildUsage(DiagnosisParameterRecord parameter, ProcessorRecord processor)
    {
        var requirements = processor.GetInputRequirements();
        var requirement = requirements.FirstOrDefault(x => x.IsRequired) ?? requirements[0];
        var profile = DiagnosticProcessorAlgorithmProfiles.Resolve(processor, requirement);
        // The profile is resolved for one input but checked against every input, so it is
        // unsupported only when no input kind of the processor can compute it.
        var unsupported = !requirements.Any(x => DiagnosticRuleExecutor.IsSupported(profile, x));
        return new DiagnosticProcessorAlgorithmUsage(
            parameter.Id,
            parameter.Name,
            processor.Name,
            processor.Algorithm ?? string.Empty,
            processor.ChannelId,
            requirement.Kind,
            profile.Kind.ToString(),
            profile.ValueName ?? string.Empty,
            profile.Resolution.ToString(),
            profile.MatchedText ?? string.Empty,
            profile.IsFallback,
            unsupported,
            unsupported ? $"{profile.Comment}: не рассчитывается по входу {requirement.Kind}" : profile.Comment);
    }
}
