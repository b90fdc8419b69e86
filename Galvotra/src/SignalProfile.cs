/*
 * Describes a signal acquisition profile, adding order number, duration and decimation and filter
 * switches to the frequency held by AcousticProfile.
 */
namespace Galvotra;

public record SignalProfile(
    int OrderNo,
    int Frequency,
    TimeSpan Duration,
    bool UseDecimation,
    bool UseFilter
) : AcousticProfile(Frequency)
{
    public int OrderNo { get; init; } = OrderNo;
    public TimeSpan Duration { get; init; } = Duration;
    public bool UseDecimation { get; init; } = UseDecimation;
    public bool UseFilter { get; init; } = UseFilter;

}
