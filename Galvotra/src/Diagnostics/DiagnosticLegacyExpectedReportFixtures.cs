/*
 * Builds one fixed expected report for a legacy diagnostic PDF record. The record holds unit,
 * dates, speed, one object state, two defects and ten support velocity readings. The public
 * builder assembles it in a single expression and hands each velocity row to a private helper that
 * fills the fields every row shares.
 */
using System;

namespace Galvotra.Diagnostics;

/// <summary>
/// Holds no state, so each call returns a newly built report.
/// </summary>
public static class DiagnosticLegacyExpectedReportFixtures
{
    /// <summary>
    /// Every timestamp uses a zero offset, so the fixture does not depend on the local time zone;
    /// the next inspection falls at the following midnight.
    /// </summary>
    public static DiagnosticLegacyExpectedReport BuildDv8Pdf20190803()
    {
        // The report comment and the second defect's note both cite bearing defect 4 at 5.00,
        // matching its Score of 5 and High state; the first defect has no score. Points 1 and 4
        // have no Axial row.
        return new DiagnosticLegacyExpectedReport(
            Unit: "ДВ-8",
            DiagnosisDate: new DateTimeOffset(2019, 8, 3, 13, 35, 1, TimeSpan.Zero),
            Enterprise: "Предприятие",
            Department: "Fabrikam",
            NextInspectionDate: new DateTimeOffset(2019, 8, 4, 0, 0, 0, TimeSpan.Zero),
            Rpm: 994.18d,
            Source: "ДВ-8.pdf / протокол диагностирования старого ДИЭС",
            Comment: "Комментарий PDF: Дефект подшипника 4 (5.00) в 03.08.2019 13:35:01",
            ObjectStates: new[]
            {
                new DiagnosticLegacyExpectedObjectState(
                    ObjectName: "Электродвигатель",
                    StateText: "Исправен",
                    State: FaultState.None)
            },
            Defects: new[]
            {
                new DiagnosticLegacyExpectedDefect(
                    ObjectName: "Дымосос",
                    Name: "Дефект подшипника 3",
                    ProbabilityPercent: 95d,
                    SeverityText: "Слабый",
                    State: FaultState.Low),
                new DiagnosticLegacyExpectedDefect(
                    ObjectName: "Дымосос",
                    Name: "Дефект подшипника 4",
                    ProbabilityPercent: 95d,
                    SeverityText: "Сильный",
                    State: FaultState.High,
                    Score: 5d,
                    null,
                    "Основной комментарий PDF указывает Дефект подшипника 4 (5.00).")
            },
            SupportVelocities: new[]
            {
                Support(1, "Vert", 1.42d),
                Support(1, "Horiz", 1.03d),
                Support(2, "Vert", 1.23d),
                Support(2, "Horiz", 1.78d),
                Support(2, "Axial", 2.71d),
                Support(3, "Vert", 3.49d),
                Support(3, "Horiz", 2.63d),
                Support(3, "Axial", 2.12d),
                Support(4, "Vert", 5.14d),
                Support(4, "Horiz", 3.97d)
            });
    }

    /// <summary>
    /// Every support point shares the same threshold, unit, mode and level name, so only
    /// point, direction and value vary per row. All listed values sit below the 11.2 mm/s
    /// threshold, the largest being 5.14 at point 4 vertical.
    /// </summary>
    private static DiagnosticLegacyExpectedSupportVelocity Support(int point, string direction, double value)
    {
        // Only point, direction and value come from the caller; the rest are constants.
        return new DiagnosticLegacyExpectedSupportVelocity(
            Point: point,
            Direction: direction,
            Value: value,
            AllowedValue: 11.2d,
            Units: "mm/s",
            PreferredMode: "Ordinary",
            PreferredLowHigh: "Low");
    }
}
