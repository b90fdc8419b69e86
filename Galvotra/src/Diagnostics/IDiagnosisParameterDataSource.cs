namespace Galvotra.Diagnostics;

/// <summary>
/// Хранилище диагностических параметров маршрута.
/// </summary>
public interface IDiagnosisParameterDataSource
{
	IReadOnlyList<DiagnosisParameterRecord> GetDiagnosisParameters(int uid, int diagnosticRouteId);
}

/// <summary>
/// Запись пакета импорта диагностических параметров.
/// </summary>
public interface IDiagnosisParameterImportDataSource
{
	DiagnosisParameterImportResult SaveDiagnosisParameters(DiagnosisParameterImportBatch batch);
}
