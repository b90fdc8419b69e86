/*
 * Immutable record holding one prognosis outcome: current and forecast severity, daily slope, and
 * the polynomial model's name, power and coefficients. Defect groups, quality, sanity and
 * explanation are optional and stay null unless supplied.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticPrognosisResult(
	bool IsSupported,
	FaultState State,
	DateTimeOffset Date,
	double CurrentSeverity,
	double ForecastSeverity,
	double SlopePerDay,
	int HistoryCount,
	string ModelName,
	int PolynomialPower,
	IReadOnlyList<double> Coefficients,
	string Comment,
	IReadOnlyList<DiagnosticDefectGroupPrognosis>? DefectGroups = null,
	DiagnosticDefectGroupPrognosis? PrimaryDefectGroup = null,
	DiagnosticPrognosisQuality? Quality = null,
	DiagnosticPrognosisSanity? Sanity = null,
	DiagnosticPrognosisExplanation? Explanation = null)
{
	/// <summary>
	/// Zeroes every numeric field, sets State to None and an empty coefficient list, keeping only
	/// date, history count and comment.
	/// </summary>
	public static DiagnosticPrognosisResult Unsupported(DateTimeOffset date, int historyCount, string comment)
	{
		return new DiagnosticPrognosisResult(
			IsSupported: false,
			State: FaultState.None,
			Date: date,
			CurrentSeverity: 0,
			ForecastSeverity: 0,
			SlopePerDay: 0,
			HistoryCount: historyCount,
			ModelName: "Unsupported",
			PolynomialPower: 0,
			Coefficients: [],
			Comment: comment);
	}
}
