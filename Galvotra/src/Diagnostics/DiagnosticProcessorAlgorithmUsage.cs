/*
 * Holds one diagnosis parameter's processor, raw algorithm, channel, resolution and fallback or
 * unsupported flags as immutable data.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// As a positional record, two instances are equal when all thirteen values match.
/// </summary>
public sealed record DiagnosticProcessorAlgorithmUsage(
    int DiagnosisParameterId,
    string ParameterName,
    string ProcessorName,
    string RawAlgorithm,
    string ChannelId,
    ProcessorInputKind InputKind,
    string ProfileKind,
    string ValueName,
    string Resolution,
    string MatchedText,
    bool IsFallback,
    bool IsUnsupported,
    string Comment);
