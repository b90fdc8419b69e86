/*
 * Outcome of running a processor script: a status, an optional numeric value and a comment text.
 */
namespace Galvotra.Diagnostics;

public sealed record ProcessorScriptResult(ProcessorScriptStatus Status, double? Value, string Comment)
{
	public static ProcessorScriptResult Empty { get; } = new(ProcessorScriptStatus.Empty, null, "script is empty");

	/// <summary>
	/// On success, the comment holds the evaluated expression text.
	/// </summary>
	public static ProcessorScriptResult Success(double value, string expression)
	{
		return new ProcessorScriptResult(ProcessorScriptStatus.Success, value, expression);
	}

	public static ProcessorScriptResult Unsupported(string comment)
	{
		return new ProcessorScriptResult(ProcessorScriptStatus.Unsupported, null, comment);
	}
}
