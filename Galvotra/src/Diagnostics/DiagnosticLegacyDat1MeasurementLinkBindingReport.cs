namespace Galvotra.Diagnostics;

/// <summary>
/// Результат сверки явно привязанной коммуникационной записи диагностики с выбранным источником из DAT1.MDF.
/// </summary>
/// <param name="DiagnosisParameterId">Идентификатор параметра диагностики.</param>
/// <param name="ParameterName">Наименование параметра диагностики.</param>
/// <param name="DiagnosticRouteId">Идентификатор диагностического маршрута.</param>
/// <param name="BoundRouteItemId">Идентификатор привязанной коммуникационной записи.</param>
/// <param name="SourceTagAddr">Адрес источника из привязанной коммуникационной записи.</param>
/// <param name="ProcessorName">Название процессорного модуля из привязанной коммуникационной записи.</param>
/// <param name="ProcessorChannelId">Идентификатор канала процессорного модуля из привязанной коммуникационной записи.</param>
/// <param name="FulcrumNo">Номер опоры.</param>
/// <param name="TargetNo">Номер цели.</param>
/// <param name="IsMatched">Есть ли записи в DAT1.MDF для выбранного источника.</param>
/// <param name="BestMatch">Лучшее найденное соответствие.</param>
/// <param name="Suggestions">Подсказки по найденным записям.</param>
/// <param name="Problem">Диагностическое сообщение, если привязка выглядит неполной или неоднозначной.</param>
public sealed record DiagnosticLegacyDat1MeasurementLinkBindingReport(
    int DiagnosisParameterId,
    string ParameterName,
    int DiagnosticRouteId,
    int? BoundRouteItemId,
    string? SourceTagAddr,
    string? ProcessorName,
    string? ProcessorChannelId,
    int? FulcrumNo,
    int? TargetNo,
    bool IsMatched,
    DiagnosticLegacyDat1MeasurementLinkSuggestion? BestMatch,
    IReadOnlyList<DiagnosticLegacyDat1MeasurementLinkSuggestion> Suggestions,
    string Problem);

/// <summary>
/// Подсказка для сопоставления явной привязки диагностики с записью DAT1.MDF.
/// </summary>
/// <param name="Score">Оценка соответствия. Чем выше, тем лучше.</param>
/// <param name="Reason">Причина результата.</param>
/// <param name="RouteKey">Ключ устройства DAT1.MDF.</param>
/// <param name="RouteItemId">Идентификатор источника DAT1.MDF.</param>
/// <param name="ChannelNo">Номер канала DAT1.MDF.</param>
/// <param name="TagAddr">Адрес источника DAT1.MDF.</param>
/// <param name="SpectrumVariant">Вариант спектра DAT1.MDF.</param>
/// <param name="PtNo">Поле PtNo DAT1.MDF.</param>
/// <param name="DirectionName">Направление записи DAT1.MDF.</param>
/// <param name="ModeName">Режим записи DAT1.MDF.</param>
/// <param name="LowHighName">Нижний/верхний диапазон DAT1.MDF.</param>
/// <param name="UpperFreq">Верхняя граница записи DAT1.MDF.</param>
/// <param name="RecordCount">Количество совпавших записей DAT1.MDF.</param>
/// <param name="LatestMeasurementTime">Последнее время измерения.</param>
public sealed record DiagnosticLegacyDat1MeasurementLinkSuggestion(
    int Score,
    string Reason,
    string RouteKey,
    int RouteItemId,
    int ChannelNo,
    string TagAddr,
    string SpectrumVariant,
    int PtNo,
    string DirectionName,
    string ModeName,
    string LowHighName,
    int UpperFreq,
    int RecordCount,
    string? LatestMeasurementTime);
