namespace Galvotra.Diagnostics;

/// <summary>
/// Хранилище шапок диагностических сборов.
/// </summary>
public interface IDiagnosticRunDataSource
{
	/// <summary>
	/// Считывает шапки диагностических сборов по устройству, маршруту и интервалу времени.
	/// </summary>
	IReadOnlyList<DiagnosticRunRecord> GetDiagnosticRuns(int uid, int diagnosticRouteId, DateTimeOffset from, DateTimeOffset till);
}
