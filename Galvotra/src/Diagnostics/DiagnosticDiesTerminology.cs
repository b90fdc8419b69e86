/*
 * Collects the Russian display strings used for diagnostics in one place. These are fixed labels
 * for sections, reference books and diagnostic terms, plus small mapping methods that turn enum
 * values and booleans into readable text. Each enum mapping falls back to the value's ToString()
 * for members it does not list, so a newly added enum value shows its identifier instead of
 * throwing.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Единый справочник русской терминологии диагностики ДИЭС.
/// </summary>
public static class DiagnosticDiesTerminology
{
    /// <summary>
    /// These constants are plain labels with no logic. Changing one changes the text everywhere it
    /// is referenced.
    /// </summary>
    public const string Aggregate = "Агрегат";
    public const string CalculationRoute = "Маршрут расчета";
    public const string MeasurementRoute = "Маршрут измерений";

    public const string Diagnosis = "Диагноз";
    public const string DiagnosisRun = "Постановка диагноза";
    public const string DiagnosisResult = "Результат диагностирования";
    public const string DiagnosisDate = "Дата постановки диагноза";
    public const string DiagnosisArchive = "Архив диагностирования";

    /// <summary>
    /// Short forms such as "ДП" and "ДС" are paired with full forms that include the abbreviation
    /// in brackets, so both short and long captions are available.
    /// </summary>
    public const string DiagnosticParameter = "ДП";
    public const string DiagnosticParameterFull = "Диагностические параметры (ДП)";
    public const string DiagnosticState = "ДС";
    public const string DiagnosticStateFull = "Диагностические состояния (ДС)";
    public const string Defect = "Неисправность (дефект)";
    public const string DefectProbability = "Вероятность дефекта";
    public const string DefectStrength = "Сила дефекта";

    public const string Setpoint = "Уставка";
    public const string Setpoints = "Уставки";
    public const string DiagnosticFeature = "Диагностический признак";

    public const string AcousticData = "Акустические данные";
    public const string SourceData = "Исходные данные";
    public const string CalculationProgress = "Ход выполнения работ";
    public const string AdditionalInformation = "Доп. информация";
    public const string DiagnosisProtocol = "Протокол диагностирования";
    public const string DefectTree = "Дефекты";
    public const string VibrationVelocityReport = "Отчет по виброскоростям";

    public const string ReferenceParameters = "Справочник диагностических параметров";
    public const string ReferenceStates = "Справочник неисправностей";
    public const string BearingReference = "Справочник подшипников";
    public const string LimitsReference = "Справочник предельно допустимых вибраций";

    /// <summary>
    /// Maps the four known fault levels to phrases. Any other value, for example an undefined cast,
    /// falls through to its numeric or name string.
    /// </summary>
    public static string FaultStateName(FaultState state) => state switch
    {
        FaultState.None => "дефекты не обнаружены",
        FaultState.Low => "слабый дефект",
        FaultState.Medium => "средний дефект",
        FaultState.High => "сильный дефект",
        _ => state.ToString()
    };

    /// <summary>
    /// Returns exactly the same text as FaultStateName. The interpolation adds no code or other
    /// text.
    /// </summary>
    public static string FaultStateWithCode(FaultState state)
        => $"{FaultStateName(state)}";

    /// <summary>
    /// BoolName answers yes/no questions ("да"/"нет"), while BoolStatus describes presence
    /// ("есть"/"нет"). Both use the same word for false.
    /// </summary>
    public static string BoolName(bool value) => value ? "да" : "нет";

    public static string BoolStatus(bool value) => value ? "есть" : "нет";

    /// <summary>
    /// DiagnosticInputStatus and DiagnosticStateStatus share their non-success wording, so an input
    /// and a state with the same problem read the same way.
    /// </summary>
    public static string InputStatusName(DiagnosticInputStatus status) => status switch
    {
        DiagnosticInputStatus.Ready => "данные есть",
        DiagnosticInputStatus.MissingData => "нет данных",
        DiagnosticInputStatus.ManualInputRequired => "требуется ручной ввод",
        DiagnosticInputStatus.UnresolvedRouteItem => "элемент маршрута не разобран",
        DiagnosticInputStatus.Unsupported => "не поддержано",
        _ => status.ToString()
    };

    public static string StateStatusName(DiagnosticStateStatus status) => status switch
    {
        DiagnosticStateStatus.Calculated => "рассчитано",
        DiagnosticStateStatus.MissingData => "нет данных",
        DiagnosticStateStatus.ManualInputRequired => "требуется ручной ввод",
        DiagnosticStateStatus.UnresolvedRouteItem => "элемент маршрута не разобран",
        DiagnosticStateStatus.Unsupported => "не поддержано",
        _ => status.ToString()
    };

    /// <summary>
    /// Here Missing is rendered like MissingData elsewhere ("нет данных"), and Manual is shortened
    /// to "ручной ввод".
    /// </summary>
    public static string CoverageStatusName(DiagnosticLegacyCoverageStatus status) => status switch
    {
        DiagnosticLegacyCoverageStatus.Covered => "покрыто",
        DiagnosticLegacyCoverageStatus.Partial => "частично",
        DiagnosticLegacyCoverageStatus.Missing => "нет данных",
        DiagnosticLegacyCoverageStatus.Manual => "ручной ввод",
        DiagnosticLegacyCoverageStatus.Unsupported => "не поддержано",
        _ => status.ToString()
    };

    /// <summary>
    /// The capitalised severity names suit headers or table cells, unlike the lower-case status
    /// phrases above.
    /// </summary>
    public static string IssueSeverityName(DiagnosisParameterImportIssueSeverity severity) => severity switch
    {
        DiagnosisParameterImportIssueSeverity.Error => "Ошибка",
        DiagnosisParameterImportIssueSeverity.Warning => "Предупреждение",
        DiagnosisParameterImportIssueSeverity.Info => "Информация",
        _ => severity.ToString()
    };

    /// <summary>
    /// SuccessStatus, CheckStatus and StoredStatus give different false wordings for different
    /// contexts: not performed, an error, or never stored.
    /// </summary>
    public static string SuccessStatus(bool success) => success ? "выполнено" : "не выполнено";

    public static string CheckStatus(bool success) => success ? "ОК" : "ошибка";

    public static string StoredStatus(bool stored) => stored ? "сохранен" : "не сохранялся";
}
