/*
 * Declares five modes whose underlying values run 0 (First) to 4 (Avg).
 */
namespace Galvotra.Trends;

public enum DecimationMode
{
    First,
    Min,
    Max,
    last,
    Avg,
}
