namespace Galvotra.Diagnostics;

/// <summary>
/// Результат сравнения одного ожидаемого Defect из legacy `DATA.INF`
/// с фактическим Defect из диагностического отчёта.
/// </summary>
/// <param name="Expected">
/// Ожидаемый Defect из `DATA.INF`.
/// </param>
/// <param name="IsMatched">
/// True, если найден подходящий фактический Defect.
/// </param>
/// <param name="MatchScore">
/// Score сопоставления фактического и ожидаемого Defect.
/// Чем выше, тем лучше совпадение.
/// Для полного совпадения score = 1.0.
/// Если Defect не найден, score = 0.
/// </param>
/// <param name="Actual">
/// Найденный фактический Defect или null, если совпадение не найдено.
/// </param>
/// <param name="Comment">
/// Дополнительный комментарий: успешное совпадение, отсутствие Defect
/// или указание, что найден Defect другой оси.
/// </param>
public sealed record DiagnosticLegacyExpectedDefectComparison(
    DiagnosticLegacyExpectedDefect Expected,
    bool IsMatched,
    double MatchScore,
    DiagnosticLegacyActualDefect? Actual,
    string Comment);
