namespace Galvotra.Diagnostics;

/// <summary>
/// Вид диагностического параметра; числа совпадают с <see cref="LegacyProcScheme"/>.
/// </summary>
public enum DiagnosisParameterKind
{
    Unknown = 0,
    User = 1,
    Rms = 2,
    A = 4,
    R = 5,
    D = 6,
    M = 7,
    Excess = 8,
    Slide = 9,
    Tech = 10,
    Scalar = 11,
    SignalRms = 12,
    SignalPeak = 13,
    SlideFrequency = 14
}
