namespace Galvotra.Diagnostics;

/// <summary>
/// Важность замечания; по возрастанию, чтобы сортировка по убыванию ставила ошибки первыми.
/// </summary>
public enum DiagnosisParameterImportIssueSeverity
{
    Info = 0,
    Warning = 1,
    Error = 2
}
