/*
 * Immutable record of one processor's name, channel, scripts, algorithm and legacy flags and
 * scheme, whose input requirements are worked out by ProcessorInputPlanner.
 */
namespace Galvotra.Diagnostics;

public sealed record ProcessorRecord(
    string Name,
    string ChannelId,
    int TargetEntryNo,
    bool UserCreated,
    bool ManualInput,
    string HiLimitScript,
    string LoLimitScript,
    string DPSetScript,
    string MainDPScript,
    string Algorithm,
    string LeftBoundScript,
    string RightBoundScript,
    string GearMeshFrequencyScript,
    LegacyProcFlags ProcFlags,
    LegacyProcScheme ProcScheme,
    int Model,
    int PolynomialPower)
{
    /// <summary>
    /// Nothing is cached here, so each call passes this record to the planner again.
    /// </summary>
    public IReadOnlyList<ProcessorInputRequirement> GetInputRequirements() =>
        ProcessorInputPlanner.Build(this);
}
