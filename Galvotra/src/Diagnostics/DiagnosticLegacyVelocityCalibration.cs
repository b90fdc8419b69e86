namespace Galvotra.Diagnostics;

/// <summary>
/// Параметры диагностического анализа shared legacy-калибровки скорости.
/// Управляет размером списка топ-селекторов в результате.
/// </summary>
public sealed record DiagnosticLegacyVelocityCalibrationOptions(
    int TopSelectors = 20,
    double FrequencyEpsilon = 1.0 / 1_000_000_000.0);

/// <summary>
/// Результат диагностического подбора одной legacy-модели скорости:
/// коэффициенты и сводные метрики ошибки.
/// </summary>
public sealed record DiagnosticLegacyVelocityCalibrationFit(
    string Model,
    double Multiplier,
    double Offset,
    double MeanAbsError,
    double MaxAbsError,
    double RootMeanSquareError);

/// <summary>
/// Одна строка сравнения прогноза legacy-модели с фактическим source value
/// и привязкой к тегу и каналу маршрута.
/// </summary>
public sealed record DiagnosticLegacyVelocityCalibrationMatch(
    int Point,
    string Direction,
    double ExpectedValue,
    double SourceValue,
    double ScalePrediction,
    double ScaleAbsDiff,
    double AffinePrediction,
    double AffineAbsDiff,
    string TagAddr,
    int RouteItemId,
    int ChannelNo);
