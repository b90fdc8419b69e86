namespace Galvotra.Diagnostics;

/// <summary>
/// Итог расчёта одного диагностического состояния.
/// </summary>
public enum DiagnosticStateStatus
{
    Calculated = 0,
    MissingData,
    ManualInputRequired,
    Unsupported,
    UnresolvedRouteItem,
    UnsupportedAlgorithm,
    Error
}
