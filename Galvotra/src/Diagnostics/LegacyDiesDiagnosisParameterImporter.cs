/*
 * Converts a legacy DIES parameter export into a DiagnosisParameterImportBatch. BuildBatch keeps
 * the export's uid and source, copies every binding field for field, and sends each parameter
 * through MapParameter. MapParameter recurses into sub-parameters and the main parameter, so a
 * nested parameter tree is converted whole. MapProcessor supplies each parameter's
 * ProcessorRecord, and TryParseKind together with the processor scheme decides the parameter's
 * kind. Null lists in the export become empty arrays.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Turns a legacy DIES parameter export into the import batch of <see cref="DiagnosisParameterRecord"/>.
/// </summary>
public static class LegacyDiesDiagnosisParameterImporter
{
    public static DiagnosisParameterImportBatch BuildBatch(LegacyDiesDiagnosisParameterExport export)
    {
        ArgumentNullException.ThrowIfNull(export);
        // Null Parameters or Bindings give an empty array rather than a failure.
        return new DiagnosisParameterImportBatch(
            export.Uid,
            (export.Parameters ?? []).Select(MapParameter).ToArray(),
            (export.Bindings ?? [])
                .Select(x => new DiagnosisRouteParameterBinding(x.DiagnosisParameterId, x.DiagnosticRouteId, x.RouteItemId, x.SourceTagAddr, x.SortOrder))
                .ToArray(),
            export.Source);
    }

    /// <summary>
    /// A kind name ("Scalar", "A", "SignalRms", any letter case) wins; without one the processor scheme,
    /// whose numbers the kinds share, gives the kind.
    /// </summary>
    public static bool TryParseKind(string? kind, out DiagnosisParameterKind value)
        => Enum.TryParse(kind?.Trim(), true, out value) && !int.TryParse(kind, out _) && Enum.IsDefined(value);

    private static DiagnosisParameterRecord MapParameter(LegacyDiesDiagnosisParameterDto dto)
    {
        var processor = MapProcessor(dto.Processor, dto.Name);
        // The kind comes first from a kind name. A missing or numeric Kind, such as "2", falls
        // back to the processor's ProcScheme when that number is defined in
        // DiagnosisParameterKind; otherwise the kind is Unknown.
        var kind = TryParseKind(dto.Kind, out var parsed) ? parsed
            : dto.Processor is not null && Enum.IsDefined((DiagnosisParameterKind)dto.Processor.ProcScheme) ? (DiagnosisParameterKind)dto.Processor.ProcScheme
            : DiagnosisParameterKind.Unknown;
        // The with expression adds the route fields DiagnosticRouteId, RouteItemId and
        // SourceTagAddr, which the FromProcessor call does not take.
        return DiagnosisParameterRecord.FromProcessor(
            dto.Id,
            dto.Name,
            kind,
            processor,
            dto.FulcrumNo,
            dto.TargetNo,
            (dto.SubParameters ?? []).Select(MapParameter).ToArray(),
            dto.LoLimit,
            dto.HiLimit,
            dto.LoLimitDefault,
            dto.HiLimitDefault,
            dto.Weight,
            dto.UseCount,
            dto.Enabled,
            dto.IsNot,
            dto.MainParameter is null ? null : MapParameter(dto.MainParameter),
            dto.LegacyVariables,
            dto.DefectGroup) with
        {
            DiagnosticRouteId = dto.DiagnosticRouteId,
            RouteItemId = dto.RouteItemId,
            SourceTagAddr = dto.SourceTagAddr,
        };
    }

    private static ProcessorRecord MapProcessor(LegacyDiesProcessorDto? dto, string name)
    {
        // A parameter without a processor still gets a ProcessorRecord, built from a
        // default-constructed DTO. Its name then falls back to the parameter name, and missing
        // script strings become empty strings.
        dto ??= new LegacyDiesProcessorDto();
        return new ProcessorRecord(
            dto.Name ?? name ?? string.Empty,
            dto.ChannelId ?? string.Empty,
            dto.TargetEntryNo,
            dto.UserCreated,
            dto.ManualInput,
            dto.HiLimitScript ?? string.Empty,
            dto.LoLimitScript ?? string.Empty,
            dto.DPSetScript ?? string.Empty,
            dto.MainDPScript ?? string.Empty,
            dto.Algorithm ?? string.Empty,
            dto.LeftBoundScript ?? string.Empty,
            dto.RightBoundScript ?? string.Empty,
            dto.GearMeshFrequencyScript ?? string.Empty,
            (LegacyProcFlags)dto.ProcFlags,
            (LegacyProcScheme)dto.ProcScheme,
            dto.Model,
            dto.PolynomialPower);
    }
}
