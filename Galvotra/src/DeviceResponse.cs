/*
 * Describes a device call's outcome, which counts as failed when it timed out or carries any error
 * text.
 */
namespace Galvotra;

public record DeviceResponse(bool IsTimedOut, params IEnumerable<string> Errors)
{
    /// <summary>
    /// Built with an empty error sequence, so IsFailed is false.
    /// </summary>
    public static DeviceResponse Ok { get; } = new(false);
    public static DeviceResponse TimedOut { get; } = new(true);

    public DeviceResponse(params IEnumerable<string> errors) : this(false, errors) { }

    public bool IsFailed => IsTimedOut || Errors.Any();
}
