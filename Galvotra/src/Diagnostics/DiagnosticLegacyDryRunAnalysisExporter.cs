/*
 * Renders a dry-run diagnosis analysis as two text reports: a Markdown document for reading and a
 * flat CSV for tools. ToMarkdown writes a summary list first. It then hands the quality, sanity,
 * preflight and technical-conclusion sections to private helpers, and ends with the top-defect and
 * issue tables. ToCsv writes one header row, then one record per item, each tagged by a
 * recordType, all sharing the same sixteen columns. In both paths every number goes through
 * invariant-culture formatters and every text value through an escape helper. The class keeps no
 * state, and each call builds and returns its own StringBuilder text.
 */
using System;
using System.Globalization;
using System.Text;

namespace Galvotra.Diagnostics;

public static class DiagnosticLegacyDryRunAnalysisExporter
{
	/// <summary>
	/// Section order is fixed: summary, quality, sanity, preflight, diagnosis summary with
	/// technical conclusion and top defects, then issues. Each helper ends with a blank line, so
	/// the next heading always starts a new Markdown block.
	/// </summary>
	public static string ToMarkdown(DiagnosticLegacyDryRunAnalysis analysis)
	{
		ArgumentNullException.ThrowIfNull(analysis);

		var sb = new StringBuilder();

		sb.AppendLine("# Legacy diagnosis dry-run analysis");
		sb.AppendLine();

		sb.AppendLine("## Summary");
		sb.AppendLine();
		sb.AppendLine($"- State: **{analysis.State}**");
		// Each count pair reads as ready over total, followed by the breakdown of inputs that are
		// not ready.
		sb.AppendLine($"- Inputs: {analysis.InputReadyCount}/{analysis.InputTotalCount} ready; missing={analysis.InputMissingCount}; manual={analysis.InputManualCount}; unsupported={analysis.InputUnsupportedCount}; unresolved={analysis.InputUnresolvedCount}");
		sb.AppendLine($"- States: {analysis.StateCalculatedCount}/{analysis.StateTotalCount} calculated; missing={analysis.StateMissingCount}; manual={analysis.StateManualCount}; unsupported={analysis.StateUnsupportedCount}; unresolved={analysis.StateUnresolvedCount}");
		sb.AppendLine($"- Validation: {analysis.ValidationErrorCount} error; {analysis.ValidationWarningCount} warning");
		sb.AppendLine($"- Compatibility: {analysis.CompatibilityErrorCount} error; {analysis.CompatibilityWarningCount} warning; {analysis.CompatibilityInfoCount} info");
		sb.AppendLine($"- Algorithms: fallback={analysis.AlgorithmFallbackCount}; unsupported={analysis.AlgorithmUnsupportedCount}");
		sb.AppendLine($"- Issues: {analysis.Issues.Count}; errors={analysis.ErrorCount}; warnings={analysis.WarningCount}; info={analysis.InfoCount}");
		// FormatDouble turns a NaN or infinite score into an empty string, so the line would read
		// "(...)" with nothing inside the parentheses.
		sb.AppendLine($"- Quality: **{analysis.Quality.Level}** ({FormatDouble(analysis.Quality.Score)})");
		sb.AppendLine($"- Sanity: **{(analysis.Sanity.IsConsistent ? "consistent" : "needs review")}**; errors={analysis.Sanity.ErrorCount}; warnings={analysis.Sanity.WarningCount}; info={analysis.Sanity.InfoCount}");

		// Blank or whitespace-only comments are skipped because EscapeMarkdownInline would only
		// trim them to nothing and leave a dangling label.
		if (!string.IsNullOrWhiteSpace(analysis.Quality.Comment))
		{
			sb.AppendLine($"- Quality comment: {EscapeMarkdownInline(analysis.Quality.Comment)}");
		}

		sb.AppendLine();

		AppendQualityMarkdown(sb, analysis.Quality);
		AppendSanityMarkdown(sb, analysis.Sanity);
		AppendPreflightMarkdown(sb, analysis.Preflight);

		sb.AppendLine("## Diagnosis summary");
		sb.AppendLine();
		sb.AppendLine($"- State: **{analysis.DiagnosisSummary.State}**");
		sb.AppendLine($"- Max severity score: {FormatDouble(analysis.DiagnosisSummary.MaxSeverityScore)}");
		sb.AppendLine($"- Calculated states: {analysis.DiagnosisSummary.CalculatedStateCount}");
		sb.AppendLine($"- Contributing states: {analysis.DiagnosisSummary.ContributingStateCount}");

		if (!string.IsNullOrWhiteSpace(analysis.DiagnosisSummary.Comment))
		{
			sb.AppendLine($"- Comment: {EscapeMarkdownInline(analysis.DiagnosisSummary.Comment)}");
		}

		sb.AppendLine();

		// Passes the conclusion even when it is null, because the helper itself writes the "No
		// technical conclusion." placeholder.
		AppendTechnicalConclusionMarkdown(sb, analysis.DiagnosisSummary.TechnicalConclusion);

		sb.AppendLine("### Top defects");
		sb.AppendLine();

		// Top defects are listed in the order the summary holds them, and no sorting or trimming
		// happens here.
		if (analysis.DiagnosisSummary.TopDefects.Count == 0)
		{
			sb.AppendLine("No top defects.");
		}
		else
		{
			// In the alignment row below, "---:" right-aligns the numeric columns (index, score,
			// weight, exceed, ids) and "---" leaves text columns default.
			sb.AppendLine("| # | State | Group | Score | Weight | Exceed | ParameterId | RouteItemId | Name | Reason |");
			sb.AppendLine("|---:|---|---|---:|---:|---:|---:|---:|---|---|");

			// The row number is 1-based and local to this table, so each table restarts its
			// numbering at 1.
			var index = 1;

			foreach (var defect in analysis.DiagnosisSummary.TopDefects)
			{
				// RouteItemId is written directly because it is a plain int on defects, while the
				// parameter id is nullable and becomes an empty cell when absent.
				sb.AppendLine($"| {index++} | {defect.State} | {EscapeMarkdownCell(defect.DefectGroup)} | {FormatDouble(defect.SeverityScore)} | {FormatDouble(defect.Weight)} | {FormatNullableDouble(defect.Exceed)} | {FormatNullableInt(defect.DiagnosisParameterId)} | {defect.RouteItemId} | {EscapeMarkdownCell(defect.Name)} | {EscapeMarkdownCell(defect.Reason)} |");
			}
		}

		sb.AppendLine();
		sb.AppendLine("## Issues");
		sb.AppendLine();

		if (analysis.Issues.Count == 0)
		{
			sb.AppendLine("No issues.");
		}
		else
		{
			sb.AppendLine("| # | Severity | Code | Source | ParameterId | RouteItemId | Field | Message | Comment |");
			sb.AppendLine("|---:|---|---|---|---:|---:|---|---|---|");

			var index = 1;

			foreach (var issue in analysis.Issues)
			{
				sb.AppendLine($"| {index++} | {issue.Severity} | {EscapeMarkdownCell(issue.Code)} | {EscapeMarkdownCell(issue.Source)} | {FormatNullableInt(issue.DiagnosisParameterId)} | {FormatNullableInt(issue.RouteItemId)} | {EscapeMarkdownCell(issue.Field)} | {EscapeMarkdownCell(issue.Message)} | {EscapeMarkdownCell(issue.Comment)} |");
			}
		}

		return sb.ToString();
	}

	/// <summary>
	/// Every record has exactly sixteen values in header order, and unused columns get string.Empty
	/// so rows never shift. Some columns are reused per record type, for example a score or penalty
	/// goes into severityScore and a level or title into message.
	/// </summary>
	public static string ToCsv(DiagnosticLegacyDryRunAnalysis analysis)
	{
		ArgumentNullException.ThrowIfNull(analysis);

		var sb = new StringBuilder();

		AppendCsvRow(
			sb,
			"recordType",
			"severity",
			"code",
			"source",
			"state",
			"diagnosisParameterId",
			"diagnosisParameterName",
			"routeItemId",
			"tagAddr",
			"field",
			"defectGroup",
			"weight",
			"exceed",
			"severityScore",
			"message",
			"comment");

		// The single quality record puts the score in severityScore, the level name in message and
		// the free-text comment in comment.
		AppendCsvRow(
			sb,
			"quality",
			string.Empty,
			"diagnosis.quality",
			"diagnosis.quality",
			analysis.State.ToString(),
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			FormatDouble(analysis.Quality.Score),
			analysis.Quality.Level.ToString(),
			analysis.Quality.Comment);

		// Each penalty factor becomes its own row, with its penalty in severityScore, so the
		// factors can be summed or filtered by recordType.
		foreach (var factor in analysis.Quality.Factors)
		{
			AppendCsvRow(
				sb,
				"qualityFactor",
				string.Empty,
				factor.Code,
				"diagnosis.quality",
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				FormatDouble(factor.Penalty),
				factor.Title,
				factor.Details);
		}

		// The severity column is derived from consistency: Info when consistent, Warning
		// otherwise. The defectGroup column carries the conclusion's primary group, or is empty
		// when there is no conclusion.
		AppendCsvRow(
			sb,
			"sanity",
			analysis.Sanity.IsConsistent ? "Info" : "Warning",
			"diagnosis.sanity",
			"diagnosis.sanity",
			analysis.State.ToString(),
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			analysis.DiagnosisSummary.TechnicalConclusion?.PrimaryGroup ?? string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			analysis.Sanity.IsConsistent ? "consistent" : "needs review",
			analysis.Sanity.Comment);

		foreach (var issue in analysis.Sanity.Issues)
		{
			AppendCsvRow(
				sb,
				"sanityIssue",
				issue.Severity.ToString(),
				issue.Code,
				"diagnosis.sanity",
				issue.State.ToString(),
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				issue.DefectGroup ?? string.Empty,
				string.Empty,
				string.Empty,
				FormatNullableDouble(issue.SeverityScore),
				issue.Title,
				issue.Details);
		}

		// The preflight counts are packed into the comment column as "key=value" pairs joined by
		// "; ". Because that text has no comma, quote or newline, EscapeCsv leaves it unquoted.
		AppendCsvRow(
			sb,
			"preflight",
			analysis.Preflight.IsReadyForLiveDiagnosis ? "Info" : "Warning",
			"diagnosis.preflight",
			"diagnosis.preflight",
			analysis.State.ToString(),
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			string.Empty,
			analysis.Preflight.IsReadyForLiveDiagnosis ? "ready" : "blocked",
			$"blockers={analysis.Preflight.BlockingIssueCount}; warnings={analysis.Preflight.WarningIssueCount}; scalar={analysis.Preflight.MissingScalarInputCount}; spectrum={analysis.Preflight.MissingSpectrumInputCount}; signal={analysis.Preflight.MissingSignalInputCount}");

		// For preflight issues the field column holds the input kind, and a null Source falls back
		// to "diagnosis.preflight".
		foreach (var issue in analysis.Preflight.Issues)
		{
			AppendCsvRow(
				sb,
				"preflightIssue",
				issue.Severity.ToString(),
				issue.Code,
				issue.Source ?? "diagnosis.preflight",
				string.Empty,
				issue.DiagnosisParameterId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
				issue.DiagnosisParameterName ?? string.Empty,
				issue.RouteItemId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
				issue.TagAddr ?? string.Empty,
				issue.InputKind.ToString(),
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				issue.Message,
				issue.Recommendation);
		}

		// With no conclusion, no conclusion, group or rule rows are written, unlike the Markdown
		// output, which writes a placeholder line.
		if (analysis.DiagnosisSummary.TechnicalConclusion is { } conclusion)
		{
			// The primary defect name goes in the diagnosisParameterName column, and the reasons
			// are joined with "; " into the comment column.
			AppendCsvRow(
				sb,
				"conclusion",
				string.Empty,
				"diagnosis.explanation",
				"diagnosis.technicalConclusion",
				conclusion.State.ToString(),
				string.Empty,
				conclusion.PrimaryDefectName,
				string.Empty,
				string.Empty,
				string.Empty,
				conclusion.PrimaryGroup,
				string.Empty,
				string.Empty,
				FormatDouble(conclusion.MaxSeverityScore),
				conclusion.Explanation,
				string.Join("; ", conclusion.Reasons));

			foreach (var group in conclusion.Groups)
			{
				// Group name fills both diagnosisParameterName and defectGroup so filters on
				// either column find it.
				AppendCsvRow(
					sb,
					"conclusionGroup",
					string.Empty,
					"diagnosis.defectGroup",
					"diagnosis.technicalConclusion",
					group.State.ToString(),
					string.Empty,
					group.Group,
					string.Empty,
					string.Empty,
					string.Empty,
					group.Group,
					string.Empty,
					string.Empty,
					FormatDouble(group.MaxSeverityScore),
					group.Explanation,
					$"contributingStates={group.ContributingStateCount}");
			}

			foreach (var explanation in conclusion.RuleExplanations)
			{
				AppendCsvRow(
					sb,
					"conclusionRule",
					string.Empty,
					explanation.Code,
					"diagnosis.ruleExplanation",
					explanation.State.ToString(),
					string.Empty,
					explanation.PrimaryDefectName,
					string.Empty,
					string.Empty,
					string.Empty,
					explanation.Group,
					string.Empty,
					FormatNullableDouble(explanation.Exceed),
					FormatDouble(explanation.SeverityScore),
					explanation.Title,
					explanation.Details);
			}
		}

		// The summary comment is repeated on every defect row, so each row stands alone when the
		// CSV is split.
		foreach (var defect in analysis.DiagnosisSummary.TopDefects)
		{
			AppendCsvRow(
				sb,
				"defect",
				string.Empty,
				"diagnosis.topDefect",
				"diagnosis.summary",
				defect.State.ToString(),
				defect.DiagnosisParameterId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
				defect.Name,
				defect.RouteItemId.ToString(CultureInfo.InvariantCulture),
				string.Empty,
				string.Empty,
				defect.DefectGroup ?? string.Empty,
				FormatDouble(defect.Weight),
				FormatNullableDouble(defect.Exceed),
				FormatDouble(defect.SeverityScore),
				defect.Reason,
				analysis.DiagnosisSummary.Comment);
		}

		foreach (var issue in analysis.Issues)
		{
			AppendCsvRow(
				sb,
				"issue",
				issue.Severity.ToString(),
				issue.Code,
				issue.Source,
				string.Empty,
				issue.DiagnosisParameterId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
				issue.DiagnosisParameterName ?? string.Empty,
				issue.RouteItemId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
				issue.TagAddr ?? string.Empty,
				issue.Field ?? string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				string.Empty,
				issue.Message,
				issue.Comment ?? string.Empty);
		}

		return sb.ToString();
	}

	/// <summary>
	/// With no factors it writes a placeholder and returns early, still ending with a blank line so
	/// the sanity heading that follows is separated.
	/// </summary>
	private static void AppendQualityMarkdown(
		StringBuilder sb,
		DiagnosticDiagnosisQuality quality)
	{
		sb.AppendLine("## Quality / confidence");
		sb.AppendLine();
		sb.AppendLine($"- Level: **{quality.Level}**");
		sb.AppendLine($"- Score: {FormatDouble(quality.Score)}");
		sb.AppendLine($"- Reliable: {quality.IsReliable}");

		if (!string.IsNullOrWhiteSpace(quality.Comment))
		{
			sb.AppendLine($"- Comment: {EscapeMarkdownInline(quality.Comment)}");
		}

		sb.AppendLine();

		if (quality.Factors.Count == 0)
		{
			sb.AppendLine("No quality penalties.");
			sb.AppendLine();
			return;
		}

		sb.AppendLine("| # | Code | Penalty | Title | Details |");
		sb.AppendLine("|---:|---|---:|---|---|");

		var index = 1;

		foreach (var factor in quality.Factors)
		{
			sb.AppendLine($"| {index++} | {EscapeMarkdownCell(factor.Code)} | {FormatDouble(factor.Penalty)} | {EscapeMarkdownCell(factor.Title)} | {EscapeMarkdownCell(factor.Details)} |");
		}

		sb.AppendLine();
	}

	/// <summary>
	/// Mirrors the quality section: header bullets, then either a placeholder or a table of issues
	/// with a nullable score column.
	/// </summary>
	private static void AppendSanityMarkdown(
		StringBuilder sb,
		DiagnosticDiagnosisSanity sanity)
	{
		sb.AppendLine("## Sanity-check");
		sb.AppendLine();
		sb.AppendLine($"- Consistent: {sanity.IsConsistent}");
		sb.AppendLine($"- Issues: {sanity.Issues.Count}; errors={sanity.ErrorCount}; warnings={sanity.WarningCount}; info={sanity.InfoCount}");

		if (!string.IsNullOrWhiteSpace(sanity.Comment))
		{
			sb.AppendLine($"- Comment: {EscapeMarkdownInline(sanity.Comment)}");
		}

		sb.AppendLine();

		if (sanity.Issues.Count == 0)
		{
			sb.AppendLine("No sanity-check issues.");
			sb.AppendLine();
			return;
		}

		sb.AppendLine("| # | Severity | Code | State | Quality | Group | Score | Title | Details |");
		sb.AppendLine("|---:|---|---|---|---|---|---:|---|---|");

		var index = 1;

		foreach (var issue in sanity.Issues)
		{
			sb.AppendLine($"| {index++} | {issue.Severity} | {EscapeMarkdownCell(issue.Code)} | {issue.State} | {issue.QualityLevel} | {EscapeMarkdownCell(issue.DefectGroup)} | {FormatNullableDouble(issue.SeverityScore)} | {EscapeMarkdownCell(issue.Title)} | {EscapeMarkdownCell(issue.Details)} |");
		}

		sb.AppendLine();
	}

	/// <summary>
	/// The placeholder text for zero issues is written whenever the issue list is empty, regardless
	/// of the readiness flag and counts shown above it.
	/// </summary>
	private static void AppendPreflightMarkdown(
		StringBuilder sb,
		DiagnosticLegacyDryRunPreflight preflight)
	{
		sb.AppendLine("## Live diagnosis preflight");
		sb.AppendLine();
		sb.AppendLine($"- Ready for `request-diagnosis-nats`: **{preflight.IsReadyForLiveDiagnosis}**");
		sb.AppendLine($"- Blocking issues: {preflight.BlockingIssueCount}");
		sb.AppendLine($"- Warnings: {preflight.WarningIssueCount}");
		sb.AppendLine($"- Missing inputs: scalar={preflight.MissingScalarInputCount}; spectrum={preflight.MissingSpectrumInputCount}; signal={preflight.MissingSignalInputCount}");
		sb.AppendLine();

		if (preflight.Issues.Count == 0)
		{
			sb.AppendLine("No preflight issues. Offline result is ready for live NATS diagnosis smoke.");
			sb.AppendLine();
			return;
		}

		sb.AppendLine("| # | Severity | Code | Input | ParameterId | RouteItemId | Tag | Message | Recommendation |");
		sb.AppendLine("|---:|---|---|---|---:|---:|---|---|---|");

		var index = 1;

		foreach (var issue in preflight.Issues)
		{
			sb.AppendLine($"| {index++} | {issue.Severity} | {EscapeMarkdownCell(issue.Code)} | {issue.InputKind} | {FormatNullableInt(issue.DiagnosisParameterId)} | {FormatNullableInt(issue.RouteItemId)} | {EscapeMarkdownCell(issue.TagAddr)} | {EscapeMarkdownCell(issue.Message)} | {EscapeMarkdownCell(issue.Recommendation)} |");
		}

		sb.AppendLine();
	}

	/// <summary>
	/// A null conclusion yields only a heading and a placeholder. Otherwise the bullets come first,
	/// then the rule table only when there are rule explanations, then the groups table or "No
	/// defect groups.".
	/// </summary>
	private static void AppendTechnicalConclusionMarkdown(
		StringBuilder sb,
		DiagnosticTechnicalConclusion? conclusion)
	{
		sb.AppendLine("### Technical conclusion");
		sb.AppendLine();

		if (conclusion is null)
		{
			sb.AppendLine("No technical conclusion.");
			sb.AppendLine();
			return;
		}

		sb.AppendLine($"- Explanation: {EscapeMarkdownInline(conclusion.Explanation)}");
		sb.AppendLine($"- Primary group: {EscapeMarkdownInline(conclusion.PrimaryGroup)}");
		sb.AppendLine($"- Primary defect: {EscapeMarkdownInline(conclusion.PrimaryDefectName)}");
		sb.AppendLine($"- Max severity score: {FormatDouble(conclusion.MaxSeverityScore)}");

		// Reasons are nested one level under the "Reasons:" bullet by the two-space indent. The
		// label is omitted entirely when there are none.
		if (conclusion.Reasons.Count > 0)
		{
			sb.AppendLine("- Reasons:");

			foreach (var reason in conclusion.Reasons)
			{
				sb.AppendLine($"  - {EscapeMarkdownInline(reason)}");
			}
		}

		sb.AppendLine();

		if (conclusion.RuleExplanations.Count > 0)
		{
			sb.AppendLine("#### Rule-based explanations");
			sb.AppendLine();
			sb.AppendLine("| # | Code | Group | State | Score | Exceed | Title | Details |");
			sb.AppendLine("|---:|---|---|---|---:|---:|---|---|");

			var explanationIndex = 1;

			foreach (var explanation in conclusion.RuleExplanations)
			{
				sb.AppendLine($"| {explanationIndex++} | {EscapeMarkdownCell(explanation.Code)} | {EscapeMarkdownCell(explanation.Group)} | {explanation.State} | {FormatDouble(explanation.SeverityScore)} | {FormatNullableDouble(explanation.Exceed)} | {EscapeMarkdownCell(explanation.Title)} | {EscapeMarkdownCell(explanation.Details)} |");
			}

			sb.AppendLine();
		}

		if (conclusion.Groups.Count == 0)
		{
			sb.AppendLine("No defect groups.");
			sb.AppendLine();
			return;
		}

		// This groups table has no heading of its own and sits directly under the rule table or
		// the bullets.
		sb.AppendLine("| # | Group | State | Score | Count | Explanation |");
		sb.AppendLine("|---:|---|---|---:|---:|---|");

		var index = 1;

		foreach (var group in conclusion.Groups)
		{
			sb.AppendLine($"| {index++} | {EscapeMarkdownCell(group.Group)} | {group.State} | {FormatDouble(group.MaxSeverityScore)} | {group.ContributingStateCount} | {EscapeMarkdownCell(group.Explanation)} |");
		}

		sb.AppendLine();
	}

	/// <summary>
	/// Values are joined with commas and no trailing comma. AppendLine ends each row with the
	/// platform newline.
	/// </summary>
	private static void AppendCsvRow(
		StringBuilder sb,
		params string[] values)
	{
		for (var index = 0; index < values.Length; index++)
		{
			if (index > 0)
			{
				sb.Append(',');
			}

			sb.Append(EscapeCsv(values[index]));
		}

		sb.AppendLine();
	}

	/// <summary>
	/// Quotes only when a comma, double quote, CR or LF is present, doubling inner quotes. For
	/// example, 'a"b' becomes '"a""b"' and '1,5' becomes '"1,5"'. Null and empty both become an
	/// empty field.
	/// </summary>
	private static string EscapeCsv(
		string value)
	{
		if (string.IsNullOrEmpty(value))
		{
			return string.Empty;
		}

		var mustQuote =
			value.Contains(',', StringComparison.Ordinal) ||
			value.Contains('"', StringComparison.Ordinal) ||
			value.Contains('\n', StringComparison.Ordinal) ||
			value.Contains('\r', StringComparison.Ordinal);

		if (!mustQuote)
		{
			return value;
		}

		return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
	}

	/// <summary>
	/// Newlines become spaces so a value cannot end the table row early, and pipes are escaped so
	/// they do not split the cell. For example, "a|b\nc" becomes "a\|b c". Null or whitespace-only
	/// values give an empty cell.
	/// </summary>
	private static string EscapeMarkdownCell(
		string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return string.Empty;
		}

		return value
			.Replace("\r", " ", StringComparison.Ordinal)
			.Replace("\n", " ", StringComparison.Ordinal)
			.Replace("|", "\\|", StringComparison.Ordinal)
			.Trim();
	}

	/// <summary>
	/// Unlike EscapeMarkdownCell, it keeps pipes as-is and has no blank check. It only flattens CR
	/// and LF to spaces so a value stays on its bullet line, then trims.
	/// </summary>
	private static string EscapeMarkdownInline(
		string value)
	{
		return value
			.Replace("\r", " ", StringComparison.Ordinal)
			.Replace("\n", " ", StringComparison.Ordinal)
			.Trim();
	}

	/// <summary>
	/// Invariant culture keeps ids free of any culture-specific formatting. A null id becomes an
	/// empty string.
	/// </summary>
	private static string FormatNullableInt(
		int? value)
	{
		return value?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
	}

	private static string FormatNullableDouble(
		double? value)
	{
		// The "is not double" pattern covers null, so both a missing value and NaN or infinity
		// become an empty cell.
		return value is not double numeric || !double.IsFinite(numeric)
			? string.Empty
			: FormatDouble(numeric);
	}

	/// <summary>
	/// G6 keeps at most six significant digits with "." as the decimal separator. For example,
	/// 0.123456789 gives "0.123457", 1234567 gives "1.23457E+06", and NaN gives "".
	/// </summary>
	private static string FormatDouble(
		double value)
	{
		return double.IsFinite(value)
			? value.ToString("G6", CultureInfo.InvariantCulture)
			: string.Empty;
	}
}
