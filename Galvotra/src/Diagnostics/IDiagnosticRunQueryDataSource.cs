namespace Galvotra.Diagnostics;

/// <summary>
/// Хранилище шапок диагностических сборов для поиска.
/// </summary>
public interface IDiagnosticRunQueryDataSource
{
	/// <summary>
	/// Ищет шапки диагностических сборов по запросу.
	/// </summary>
	DiagnosticRunQueryResult QueryDiagnosticRuns(DiagnosticRunQuery query);
}
