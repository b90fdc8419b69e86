namespace Galvotra.Diagnostics;

/// <summary>Вид встроенного профиля алгоритма процессора.</summary>
public enum DiagnosticProcessorAlgorithmKind
{
    Unknown = 0,
    UserFunction,
    SchemeValue,
    Harmonic,
    HarmonicRatio
}

/// <summary>Как был выбран профиль алгоритма процессора.</summary>
public enum DiagnosticProcessorAlgorithmResolution
{
    Unknown = 0,
    DefaultActualProcessor1,
    DefaultActualProcessor2,
    FallbackAfterUnrecognizedHint,
    MatchedHint
}
