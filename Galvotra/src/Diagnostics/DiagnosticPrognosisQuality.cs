/*
 * Immutable records that grade a prognosis: a score, level, reliability flag, comment and the
 * penalty factors behind them.
 */
using System.Globalization;

namespace Galvotra.Diagnostics;

public sealed record DiagnosticPrognosisQuality(
	double Score,
	DiagnosticDiagnosisQualityLevel Level,
	bool IsReliable,
	string Comment,
	IReadOnlyList<DiagnosticPrognosisQualityFactor> Factors)
{
	/// <summary>
	/// Shared default when quality was not computed: zero score, not reliable, no factors.
	/// </summary>
	public static DiagnosticPrognosisQuality Unknown { get; } = new(
		Score: 0,
		Level: DiagnosticDiagnosisQualityLevel.Unknown,
		IsReliable: false,
		Comment: "prognosis quality не рассчитан",
		Factors: Array.Empty<DiagnosticPrognosisQualityFactor>());

	public override string ToString()
	{
		// Invariant culture keeps the score text identical on every locale.
		return $"{Level} ({Score.ToString("G6", CultureInfo.InvariantCulture)}): {Comment}";
	}
}

public sealed record DiagnosticPrognosisQualityFactor(
	string Code,
	string Title,
	double Penalty,
	string Details);
