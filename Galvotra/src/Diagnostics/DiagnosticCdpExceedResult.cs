/*
 * Record carrying an exceed value, an exceeded flag and a comment; nothing checks that the flag
 * matches the value.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticCdpExceedResult(double Exceed, bool IsExceeded, string Comment)
{
    public double Exceed { get; init; } = Exceed;
    public bool IsExceeded { get; init; } = IsExceeded;
    public string Comment { get; init; } = Comment;
}
