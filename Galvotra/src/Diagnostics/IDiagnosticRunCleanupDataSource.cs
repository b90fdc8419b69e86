namespace Galvotra.Diagnostics;

/// <summary>
/// Хранилище обслуживания шапок диагностических сборов.
/// </summary>
public interface IDiagnosticRunCleanupDataSource
{
	/// <summary>
	/// Удаляет шапки сборов по запросу и возвращает результат.
	/// </summary>
	DiagnosticRunCleanupResult CleanupDiagnosticRuns(DiagnosticRunCleanupQuery query);
}
