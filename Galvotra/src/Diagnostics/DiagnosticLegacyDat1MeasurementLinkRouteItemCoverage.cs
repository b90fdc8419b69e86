using System.Collections.Generic;

namespace Galvotra.Diagnostics;

/// <summary>
/// 诊断参数与 legacy route item 的覆盖统计结果。
/// </summary>
public sealed record DiagnosticLegacyDat1MeasurementLinkRouteItemCoverage(
    string RouteKey,
    int RouteItemId,
    int ChannelNo,
    string TagAddr,
    string SpectrumVariant,
    int PtNo,
    string DirectionName,
    string ModeName,
    string LowHighName,
    int UpperFreq,
    int RecordCount,
    bool HasBindingMatch,
    IReadOnlyList<int> DiagnosisParameterIds);
