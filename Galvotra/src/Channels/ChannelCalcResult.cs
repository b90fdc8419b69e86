/*
 * Immutable channel calculation result holding a value, an error text and a tag status; factories
 * build good, bad and threshold-exceeded results.
 */
using Galvotra.Tags;

namespace Galvotra.Channels;

public readonly record struct ChannelCalcResult(object? Value, string? Error, TagStatus Status)
{
	public static ChannelCalcResult Good(object? value) => new(value, "", TagStatus.Good);
	public static ChannelCalcResult Good(object? value, TagStatus status) => new(value, "", status);
	public static ChannelCalcResult Bad(string error) => Bad(error, TagStatus.Bad);
	public static ChannelCalcResult Bad(string? error, TagStatus status) => new(null, error, status);
	public static ChannelCalcResult Exceeded<ArgT>(int limit, ArgT? value)
	{
		// Limit 0 leaves the error empty; limit 3 yields a message naming 3 and the status
		// Exceeded[3].
		var error = limit == 0 ? "" : $"Превышен порог {limit}";
		return new(value, error, TagStatus.Exceeded[limit]);
	}
}
