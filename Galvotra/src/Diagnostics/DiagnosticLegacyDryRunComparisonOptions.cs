namespace Galvotra.Diagnostics;

/// <summary>
/// Настройки сравнения двух raw-диагностических пакетов.
/// </summary>
/// <param name="LeftName">Логическое имя левого набора.</param>
/// <param name="RightName">Логическое имя правого набора.</param>
/// <param name="Tolerance">Допуск сравнения числовых значений.</param>
/// <param name="IncludeTrace">Сравнивать ли trace-поля записей.</param>
public sealed record DiagnosticLegacyDryRunComparisonOptions(
    string LeftName = "left",
    string RightName = "right",
    double Tolerance = 1e-9,
    bool IncludeTrace = true);
