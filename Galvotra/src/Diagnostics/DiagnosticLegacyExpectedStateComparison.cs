namespace Galvotra.Diagnostics;

/// <summary>
/// Сравнение состояния одного объекта между фактическим диагностическим отчётом
/// и ожидаемым отчётом из legacy `DATA.INF`.
///
/// Этот тип добавляет к обычному <see cref="DiagnosticLegacyExpectedState"/> также
/// распознанное состояние текущего проекта и результат сравнения.
/// </summary>
/// <param name="ObjectName">
/// Наименование объекта диагностики.
/// </param>
/// <param name="ExpectedStateText">
/// Исходный текст состояния из ожидаемого `DATA.INF`.
/// </param>
/// <param name="ExpectedState">
/// Распознанное состояние в формате текущего проекта.
/// Может быть null, если не удалось распознать текстовый статус.
/// </param>
/// <param name="ActualOverallState">
/// Итоговое фактическое состояние объекта, после агрегации forced и учёта
/// wrong-wheel состояний.
/// </param>
/// <param name="IsMatch">
/// True, если ожидаемое и фактическое состояния совпали.
/// </param>
/// <param name="Comment">
/// Дополнительный комментарий по сравнению.
/// </param>
public sealed record DiagnosticLegacyExpectedStateComparison(
    string ObjectName,
    string ExpectedStateText,
    FaultState? ExpectedState,
    FaultState ActualOverallState,
    bool IsMatch,
    string Comment);
