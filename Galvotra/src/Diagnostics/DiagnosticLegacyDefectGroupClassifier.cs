namespace Galvotra.Diagnostics;

/// <summary>
/// Сводит названия групп дефектов и параметров к группам технического заключения.
/// </summary>
public static class DiagnosticLegacyDefectGroupClassifier
{
    public const string OtherGroup = "Прочее";

    // Order matters: "зубчатое колесо" is a gear, not a wheel.
    private static readonly (string Group, string[] Keys)[] Groups =
    [
        ("Подшипники", ["подшип", "bearing", "сепарат", "тел качен"]),
        ("Зубчатые передачи", ["зуб", "шестер", "редукт", "зацеп", "gear"]),
        ("Ременные передачи", ["ремен", "ремн", "шкив", "belt"]),
        ("Муфты", ["муфт", "расцентр", "несоосн", "coupling"]),
        ("Колесо/лопатки", ["колес", "лопат", "лопаст", "крыльч", "impeller", "blade", "wheel"]),
        ("Ротор/якорь", ["ротор", "якор", "дисбаланс", "небаланс", "rotor", "unbalance"]),
        ("Молотки", ["молот", "hammer"]),
        ("Технологические параметры", ["технол", "температ", "давлен", "tech"])
    ];

    /// <summary>Known group names become canonical; other names are kept trimmed, blanks give null.</summary>
    public static string? NormalizeGroup(string? group) =>
        string.IsNullOrWhiteSpace(group) ? null : Match(group) ?? group.Trim();

    public static string ResolveByName(string? name) => Match(name) ?? OtherGroup;

    public static string Resolve(DiagnosticStateContribution contribution) =>
        NormalizeGroup(contribution.DefectGroup) ?? ResolveByName(contribution.Name);

    private static string? Match(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        foreach (var (group, keys) in Groups)
            if (keys.Any(key => text.Contains(key, StringComparison.OrdinalIgnoreCase)))
                return group;

        return null;
    }
}
