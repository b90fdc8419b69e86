namespace Galvotra.Diagnostics;

/// <summary>
/// Read-only aggregate counters from the same bounded legacy binary pass that emits
/// <c>BIN_ACS_CANDIDATE_SCALAR</c> rows.
/// </summary>
/// <remarks>
/// <para>
/// This summary is intentionally not device-state authoritative and must not be used to
/// sort candidates, select channels, select bands, select LS4 values, or advance checkpoints.
/// </para>
/// <para>
/// Counter semantics:
/// </para>
/// <list type="bullet">
///   <item><description><see cref="AcousticCandidateCount"/> is the bounded count of
///   acoustic candidate rows emitted by the same scan surface.</description></item>
///   <item><description><see cref="ScalarCandidateCount"/> is the count of sufficiently
///   aligned observed double candidates before little-endian unpacking and RMS-like
///   filtering.</description></item>
///   <item><description><see cref="UnpackedScalarCount"/> counts successful little-endian
///   candidate unpacks.</description></item>
///   <item><description><see cref="ScalarUnpackErrorCount"/> counts bounded row candidates
///   that failed the optional little-endian diagnostic unpack.</description></item>
///   <item><description><see cref="ExpectedValueScalarMatchCount"/> counts little-endian
///   unpacked scalar values that approximately match the explicitly supplied expected value.</description></item>
///   <item><description><see cref="RawExpectedValueHitCount"/> counts sufficiently aligned
///   observed ASCII float/double expected-value renderings in the bounded candidate row list.</description></item>
/// </list>
/// <para>
/// A zero candidate total is a valid bounded result, not a parse failure and not a routine
/// retrieval-progress signal.
/// </para>
/// </remarks>
public sealed record DiagnosticLegacyAcousticScalarScanSummary(
	int AcsModeCount,
	int AcousticCandidateCount,
	int ScalarCandidateCount,
	int RmsLikeScalarCandidateCount,
	int UnpackedScalarCount,
	int ScalarUnpackErrorCount,
	int ExpectedValueScalarMatchCount,
	int RawExpectedValueHitCount,
	string UnitId,
	string EarliestMeasurementTime,
	string LatestMeasurementTime );
