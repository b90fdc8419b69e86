namespace Galvotra.Diagnostics;

/// <summary>
/// Параметры сопоставления ожидаемых данных с фактическим отчётом встроенного диагностирования.
/// </summary>
/// <param name="VelocityTolerance">Допуск сравнения скорости как доля ожидаемой скорости. По умолчанию 5%.</param>
/// <param name="DefectNameMatchThreshold">Минимальное сходство для текстового сигнала <c>~</c>.</param>
/// <param name="IncludeAllVelocityCandidates">
/// Сохранять ли все кандидаты по скорости. Точный сигнал <c>+</c> не подтверждает связку скорости без расчётов;
/// кандидаты записываются только как диагностика других выборов.
/// </param>
public sealed record DiagnosticLegacyExpectedReportComparisonOptions(
    double VelocityTolerance = 0.05,
    double DefectNameMatchThreshold = 0.7,
    bool IncludeAllVelocityCandidates = true);
