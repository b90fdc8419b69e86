namespace Galvotra.Diagnostics;

/// <summary>
/// Хранилище точек истории диагностики.
/// </summary>
public interface IDiagnosticHistoryDataSource
{
	/// <summary>
	/// Сохраняет точку истории диагностики.
	/// </summary>
	void SaveDiagnosticHistoryPoint(DiagnosticHistoryPoint point);

	/// <summary>
	/// Считывает точки истории диагностики по устройству, маршруту и интервалу времени.
	/// </summary>
	IReadOnlyList<DiagnosticHistoryPoint> GetDiagnosticHistory(int uid, int diagnosticRouteId, DateTimeOffset from, DateTimeOffset till);
}
