namespace Galvotra.Diagnostics;

/// <summary>
/// Соотнесённая фактическая база скоростей встроенного диагностирования.
/// </summary>
/// <param name="Point">Номер точки из ИВД. Может отсутствовать даже для совпавшей базы, если источник её не содержит.</param>
/// <param name="Direction">Направление контроллера.</param>
/// <param name="Value">Фактическая скорость контроллера.</param>
/// <param name="TagAddr">Адрес тега контроллера.</param>
/// <param name="RouteItemId">
/// Идентификатор элемента маршрута <c>nx_autotest_edit_tbl</c>, к которому относится измерение.
/// Этот id для журнала ручного контроля, а не id элемента ВСД <c>nx_vsd_edit_tbl</c>.
/// </param>
/// <param name="ChannelNo">Номер канала.</param>
/// <param name="Mode">Режим отбора скорости.</param>
/// <param name="LowHigh">Режим ВЧ/НЧ.</param>
/// <param name="UpperFreq">Верхняя частота выбранного режима.</param>
/// <param name="SpectrumVariant">Вариант спектра/представления.</param>
/// <param name="AbsDiff">Абсолютное отклонение от ожидаемого значения.</param>
/// <param name="RelativeDiffPercent">Относительное отклонение в процентах от пересчитанной ожидаемой скорости; для идентификатора 39 это скорость после ЛС.</param>
public sealed record DiagnosticLegacyActualVelocity(
    int? Point,
    string? Direction,
    double Value,
    string? TagAddr,
    int RouteItemId,
    int? ChannelNo,
    string Mode,
    string LowHigh,
    int? UpperFreq,
    string SpectrumVariant,
    double AbsDiff,
    double? RelativeDiffPercent);
