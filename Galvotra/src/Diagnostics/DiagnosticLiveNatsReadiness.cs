/*
 * Describes what one command needs to run against a live NATS connection: the main API method, the
 * required methods, preflight commands and notes. The constructor turns null inputs into an empty
 * string or an empty array, so no property is ever null.
 */
namespace Galvotra.Diagnostics;

public sealed class DiagnosticLiveNatsReadiness
{
    public DiagnosticLiveNatsReadiness(
        string command,
        string primaryApiMethod,
        IReadOnlyList<string> requiredApiMethods,
        IReadOnlyList<string> recommendedPreflightCommands,
        IReadOnlyList<string> notes)
    {
        Command = command ?? string.Empty;
        PrimaryApiMethod = primaryApiMethod ?? string.Empty;
        RequiredApiMethods = requiredApiMethods ?? Array.Empty<string>();
        RecommendedPreflightCommands = recommendedPreflightCommands ?? Array.Empty<string>();
        Notes = notes ?? Array.Empty<string>();
    }

    public string Command { get; }

    public string PrimaryApiMethod { get; }

    public IReadOnlyList<string> RequiredApiMethods { get; }

    public IReadOnlyList<string> RecommendedPreflightCommands { get; }

    public IReadOnlyList<string> Notes { get; }

    /// <summary>
    /// Only PrimaryApiMethod decides this; a command with required methods or notes but a blank
    /// primary method is not counted.
    /// </summary>
    public bool IsLiveNatsCommand => !string.IsNullOrWhiteSpace(PrimaryApiMethod);
}
