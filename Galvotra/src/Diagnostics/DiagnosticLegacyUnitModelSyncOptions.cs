namespace Galvotra.Diagnostics;

/// <summary>
/// Опции синхронизации DI-модели с legacy-результаты по устройствам/экземплярам/параметрам.
/// </summary>
public sealed record DiagnosticLegacyUnitModelSyncOptions(
    string? UnitId = null,
    int? DiagnosisId = null,
    int ParameterTopCount = 500);
