namespace Galvotra.Diagnostics;

/// <summary>
/// Состояние привязки входа диагностического параметра к данным.
/// </summary>
public enum DiagnosticInputStatus
{
    Ready = 0,
    MissingData,
    ManualInputRequired,
    Unsupported,
    UnresolvedRouteItem,
    UnsupportedTag,
    UnsupportedInput
}
