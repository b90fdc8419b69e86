/*
 * Describes a direct spectrum profile with handle, length and averaging count on top of
 * AcousticProfile's frequency, and an envelope variant that adds a filter frequency.
 */
namespace Galvotra;

public record DirectSpectrumProfile(
    int Handle,
    int Frequency,
    int Length,
    int AvgCount
) : AcousticProfile(Frequency)
{
    public int Handle { get; init; } = Handle;
    public int Length { get; init; } = Length;
    public int AvgCount { get; init; } = AvgCount;
}


public record EnvelopeSpectrumProfile(
    int Handle,
    int Frequency,
    int Length,
    int AvgCount,
    int FilterFreq
) : DirectSpectrumProfile(Handle, Frequency, Length, AvgCount)
{
    public int FilterFreq { get; init; } = FilterFreq;
}
