using System;
using System.Collections.Generic;
using System.Linq;

namespace Galvotra.Diagnostics;

/// <summary>
/// Shared taxonomy for legacy Нк / Угл diagnostic variables.
/// </summary>
public static class DiagnosticLegacyTargetVariables
{
    /// <summary>
    /// Подшипник скольжения 100Н.
    /// </summary>
    public static IReadOnlySet<string> SlideBearing { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Fоп",
        "Fуп",
        "Zоп",
        "Zуп",
        "Hоп",
        "Hуп",
        "Nоп",
        "Nуп"
    };

    /// <summary>
    /// Подшипник качения 200Н.
    /// </summary>
    public static IReadOnlySet<string> RollBearing { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Fнар",
        "Fвнут",
        "Fтк",
        "Fсеп",
        "Dтк",
        "Nтк",
        "Dнар",
        "Dвн",
        "Aоп"
    };

    /// <summary>
    /// Редуктор 300.
    /// </summary>
    public static IReadOnlySet<string> Gear { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Fред1",
        "F2ред1",
        "F3ред1",
        "Fред2",
        "F2ред2",
        "F3ред2",
        "Zред1",
        "Zред2",
        "F'"
    };

    /// <summary>
    /// Ременная передача 400.
    /// </summary>
    public static IReadOnlySet<string> BeltTransmission { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Fрем1",
        "F2рем1",
        "F3рем1",
        "Fрем2",
        "F2рем2",
        "F3рем2",
        "Zрем1",
        "Zрем2"
    };

    /// <summary>
    /// Муфта зубчатая.
    /// </summary>
    public static IReadOnlySet<string> Sleeve { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Fмуф",
        "F2муф",
        "F3муф",
        "Zред1",
        "Zред2",
        "Zмуф"
    };

    /// <summary>
    /// Рабочее колесо.
    /// </summary>
    public static IReadOnlySet<string> Wheel { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Fлоп",
        "Nлк"
    };

    /// <summary>
    /// Стопорное устройство.
    /// </summary>
    public static IReadOnlySet<string> Anchor { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Fu",
        "Fск",
        "Nст",
        "Nщт"
    };

    /// <summary>
    /// Молоты.
    /// </summary>
    public static IReadOnlySet<string> Hammers { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Nмл"
    };

    /// <summary>
    /// Общие случайные переменные.
    /// </summary>
    public static IReadOnlySet<string> Common { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Pi",
        "Smax",
        "Fo",
        "F0",
        "Fzub",
        "Fзуб"
    };

    /// <summary>
    /// Все известные Нк / Угл имена.
    /// </summary>
    public static IReadOnlySet<string> KnownNames { get; } = new HashSet<string>(
        SlideBearing
            .Concat(RollBearing)
            .Concat(Gear)
            .Concat(BeltTransmission)
            .Concat(Sleeve)
            .Concat(Wheel)
            .Concat(Anchor)
            .Concat(Hammers)
            .Concat(Common),
        StringComparer.OrdinalIgnoreCase);
}
