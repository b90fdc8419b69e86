/*
 * Immutable record of processor settings: channel, target entry, limit and bound scripts,
 * algorithm, flags, scheme and model, every field with a default.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// ProcScheme defaults to 1; every other numeric field defaults to zero.
/// </summary>
public sealed record LegacyDiesProcessorDto(
    string? Name = null,
    string? ChannelId = null,
    int TargetEntryNo = 0,
    bool UserCreated = false,
    bool ManualInput = false,
    string? HiLimitScript = null,
    string? LoLimitScript = null,
    string? DPSetScript = null,
    string? MainDPScript = null,
    string? Algorithm = null,
    string? LeftBoundScript = null,
    string? RightBoundScript = null,
    string? GearMeshFrequencyScript = null,
    long ProcFlags = 0L,
    int ProcScheme = 1,
    int Model = 0,
    int PolynomialPower = 0);
