/*
 * Immutable positional records that carry analysis output: a detailed row type, plus two summary
 * types that each reference a best-matching row.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticLegacyRmsParameterAnalysisRow(
    string SourceKind,
    int RouteItemId,
    int ChannelNo,
    DateTimeOffset? Ts,
    string TagAddr,
    string AcsMode,
    string FrequencyType,
    string Direction,
    int PointNo,
    string UnitsName,
    string LowHighName,
    int UpperFreq,
    int SampleCount,
    int LeftIndex,
    int RightExclusive,
    int WindowSampleCount,
    double? Value,
    double? NearestExpectedValue,
    double? Difference,
    bool MatchesExpected,
    bool IsMetadataCandidate,
    int MetadataScore,
    string MetadataReason,
    string Comment);

/// <summary>
/// BestRow and Difference are nullable, so a summary can exist for an expected value with no chosen
/// row.
/// </summary>
public sealed record DiagnosticLegacyRmsExpectedMatch(
    double ExpectedValue,
    DiagnosticLegacyRmsParameterAnalysisRow? BestRow,
    double? Difference,
    bool Matched);

/// <summary>
/// Holds a target point, how many candidates were considered and a reason text, alongside the
/// chosen row if there is one.
/// </summary>
public sealed record DiagnosticLegacyRmsMetadataTargetMatch(
    int TargetPointNo,
    string PreferredDirection,
    DiagnosticLegacyRmsParameterAnalysisRow? BestRow,
    int CandidateCount,
    bool Matched,
    string Reason);
