namespace Galvotra.Diagnostics;

/// <summary>
/// Итоговая сводка сравнения фактического диагностического отчёта
/// с ожидаемым отчётом из legacy `DATA.INF`.
///
/// Этот record описывает агрегированные метрики:
/// - совпадение общего состояния;
/// - совпадение отрицательных состояний отдельных объектов;
/// - совпадение набора Defect;
/// - точность извлечения скоростей.
/// </summary>
/// <param name="ExpectedUnit">
/// Имя машины/тележки из ожидаемого отчёта (`DATA.INF`).
/// </param>
/// <param name="ExpectedDate">
/// Дата ожидаемого диагностического отчёта.
/// </param>
/// <param name="ActualDate">
/// Дата фактического диагностического отчёта.
/// </param>
/// <param name="DateDeltaSeconds">
/// Разница между фактической и ожидаемой датой отчёта в секундах.
/// </param>
/// <param name="ActualState">
/// Итоговый агрегированный FaultState для машины.
/// Парсер вычисляет его как максимум по объектам:
/// Normal &lt; Minor &lt; Major.
/// </param>
/// <param name="ExpectedStateCount">
/// Количество объектов, для которых в ожидаемом отчёте указан текстовый статус.
/// </param>
/// <param name="StateMismatchCount">
/// Количество случаев, когда состояние объекта в ожидаемом и фактическом отчётах не совпало.
/// </param>
/// <param name="ExpectedDefectCount">
/// Количество Defect, найденных в ожидаемом `DATA.INF`.
/// </param>
/// <param name="ActualDefectCount">
/// Количество Defect, найденных в фактическом диагностическом отчёте.
/// </param>
/// <param name="MatchedDefectCount">
/// Количество ожидаемых Defect, для которых найден фактический аналог.
/// </param>
/// <param name="MissingDefectCount">
/// Количество Defect, ожидаемых тестом, но не найденных в фактическом отчёте.
/// </param>
/// <param name="UnexpectedDefectCount">
/// Количество Defect, найденных в фактическом отчёте, но не подтверждённых ожидаемым `DATA.INF`.
/// </param>
/// <param name="ExpectedVelocityCount">
/// Количество записей velocity в ожидаемом отчёте (`REPORT 6`).
/// </param>
/// <param name="PreferredVelocityMatchCount">
/// Количество записей velocity, у которых найден совпадающий Defect по имени/категории/префиксу.
/// </param>
/// <param name="ClosestVelocityMatchCount">
/// Количество записей velocity, для которых найден ближайший по значению фактический velocity.
/// Это более мягкий режим проверки, чем PreferredVelocityMatchCount.
/// </param>
/// <param name="VelocityWithinToleranceCount">
/// Количество записей velocity, где разница в ожидаемом и фактическом значении
/// не превышает допустимый порог.
/// </param>
/// <param name="VelocityOutsideToleranceCount">
/// Количество записей velocity, где разница в ожидаемом и фактическом значении
/// превышает допустимый порог.
/// </param>
/// <param name="MaxVelocityAbsDiff">
/// Максимальная абсолютная разница между книжным и расчётным velocity.
/// </param>
/// <param name="AvgVelocityAbsDiff">
/// Средняя абсолютная разница между книжным и расчётным velocity.
/// </param>
/// <param name="VelocityTolerance">
/// Допустимый порог абсолютного отклонения velocity, используемый в тесте.
/// </param>
/// <param name="DefectNameMatchThreshold">
/// Минимально допустимый score для считания Defect совпавшим.
/// </param>
public sealed record DiagnosticLegacyExpectedReportComparisonSummary(
    string ExpectedUnit,
    DateTimeOffset ExpectedDate,
    DateTimeOffset ActualDate,
    double DateDeltaSeconds,
    FaultState ActualState,
    int ExpectedStateCount,
    int StateMismatchCount,
    int ExpectedDefectCount,
    int ActualDefectCount,
    int MatchedDefectCount,
    int MissingDefectCount,
    int UnexpectedDefectCount,
    int ExpectedVelocityCount,
    int PreferredVelocityMatchCount,
    int ClosestVelocityMatchCount,
    int VelocityWithinToleranceCount,
    int VelocityOutsideToleranceCount,
    double? MaxVelocityAbsDiff,
    double? AvgVelocityAbsDiff,
    double VelocityTolerance,
    double DefectNameMatchThreshold);
