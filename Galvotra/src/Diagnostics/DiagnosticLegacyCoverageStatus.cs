namespace Galvotra.Diagnostics;

/// <summary>
/// Покрытие legacy-параметра расчётом; по возрастанию проблемности (отчёт сортирует по убыванию).
/// </summary>
public enum DiagnosticLegacyCoverageStatus
{
    Covered = 0,
    Partial,
    Missing,
    Manual,
    Unsupported
}
