using System;

namespace Galvotra.Diagnostics;

/// <summary>
/// 旧项目诊断 dry-run 样本输入。
/// </summary>
public sealed record DiagnosticLegacyDryRunSamplesInput(
    int RouteItemId,
    int ChannelNo,
    float[] Samples,
    int UpperFreq = 100,
    DateTimeOffset? Ts = null,
    TimeSpan? Duration = null,
    string? TagAddr = null,
    int AcsId = 0,
    string SpectrumVariant = "Undefined",
    string? AcsMode = null,
    string? FrequencyType = null,
    string? Direction = null,
    int AvgCount = 1,
    int FilterFreq = 0);

/// <summary>
/// 旧项目诊断 dry-run 结果。
/// 组合兼容映射报告、参数校验报告和诊断结果。
/// </summary>
public sealed record DiagnosticLegacyDryRunResult(
    DiagnosticsResult Result,
    DiagnosticLegacyCompatibilityReport CompatibilityReport,
    DiagnosisParameterImportValidationReport ValidationReport,
    int InputScalarCount,
    int InputSpectrumCount,
    int InputSignalCount);
