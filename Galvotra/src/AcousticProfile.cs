namespace Galvotra;

/// <summary>
/// Base of spectrum and signal profiles. Devices store a frequency as an index into the table of
/// their sample rate: the rate itself, then each halving of it.
/// </summary>
public abstract record AcousticProfile(int Frequency)
{
    private static readonly int[] SampleRates = [12800, 25600, 51200];
    private const int FrequencyCount = 10;

    public static IReadOnlyDictionary<int, int[]> FrequenciesFor { get; } = SampleRates.ToDictionary(
        rate => rate, rate => Enumerable.Range(0, FrequencyCount).Select(i => rate >> i).ToArray());

    public int GetFreqIdx(int sampleRate)
    {
        var idx = Array.IndexOf(FrequenciesFor[sampleRate], Frequency);
        return idx >= 0 ? idx : throw new ArgumentException($"Частота {Frequency} недопустима для частоты дискретизации {sampleRate}");
    }
}
