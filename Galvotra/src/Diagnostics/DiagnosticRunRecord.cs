/*
 * Holds one stored diagnostic run and converts it to and from a DiagnosticHistoryPoint, with the
 * record's Id kept outside the point.
 */
namespace Galvotra.Diagnostics;

public sealed record DiagnosticRunRecord(
    long Id,
    int Uid,
    int DiagnosticRouteId,
    DateTimeOffset Date,
    FaultState State,
    string Comment,
    DiagnosticRunSummary Summary,
    IReadOnlyList<DiagnosticStateRecord> States,
    DiagnosticCalculationTrace? CalculationTrace = null)
{
    /// <summary>
    /// Id is not passed to the history point, so a round trip back through FromHistoryPoint needs
    /// the caller to supply it again.
    /// </summary>
    public DiagnosticHistoryPoint ToHistoryPoint()
    {
        return new DiagnosticHistoryPoint(Uid, DiagnosticRouteId, Date, State, States, Summary, Comment, CalculationTrace);
    }

    /// <summary>
    /// The caller supplies the id; every other field is taken from the point.
    /// </summary>
    public static DiagnosticRunRecord FromHistoryPoint(long id, DiagnosticHistoryPoint point)
    {
        return new DiagnosticRunRecord(id, point.Uid, point.DiagnosticRouteId, point.Date, point.State, point.Comment, point.Summary, point.States, point.CalculationTrace);
    }
}
