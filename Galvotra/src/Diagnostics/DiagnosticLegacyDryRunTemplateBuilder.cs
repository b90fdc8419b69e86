/*
 * Turns a LegacyDIES Diagnosis_Parameter export into a dry-run input template for one diagnostic
 * route. The export becomes an import batch and a route id is chosen. Each enabled parameter that
 * belongs to that route then expands its processor's input requirements into scalar, signal and
 * spectrum placeholders. Three dictionaries keyed by input kind, route item and channel (and, for
 * spectra, mode, direction and frequency type) merge requirements that point at the same input.
 * The collected inputs are sorted by route item and channel, so the output order does not depend
 * on dictionary order.
 */
namespace Galvotra.Diagnostics;

/// <summary>
/// Формирует строгий шаблон входных данных <see cref="DiagnosticLegacyDryRunInput"/>
/// из данных, импортированных из LegacyDIES <c>Diagnosis_Parameter</c> и привязок параметров к маршруту.
/// </summary>
/// <remarks>
/// Для требований вида <see cref="ProcessorInputKind.Previous"/> дополнительные входы не формируются.
/// </remarks>
public static class DiagnosticLegacyDryRunTemplateBuilder
{
    /// <summary>
    /// Формирует шаблон входных данных для выбранного маршрута диагностики.
    /// </summary>
    /// <param name="export">Экспорт <c>Diagnosis_Parameter</c> из LegacyDIES-конфигурации.</param>
    /// <param name="options">Параметры генерации шаблона; при <c>null</c> используются значения по умолчанию.</param>
    /// <returns>Шаблон входных данных для <see cref="DiagnosticLegacyDryRunEngine"/>.</returns>
    public static DiagnosticLegacyDryRunInput Build(
        LegacyDiesDiagnosisParameterExport export,
        DiagnosticLegacyDryRunTemplateOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(export);
        options ??= new DiagnosticLegacyDryRunTemplateOptions();

        var batch = LegacyDiesDiagnosisParameterImporter.BuildBatch(export);
        var uid = options.Uid ?? batch.Uid;
        // The route must be resolved before the bindings are filtered, because the filter below
        // and the per-parameter route check both compare against it.
        var diagnosticRouteId = ResolveDiagnosticRouteId(batch, options.DiagnosticRouteId);
        var date = options.Date ?? DateTimeOffset.Now;
        // Both defaults are clamped. A DefaultSampleCount of 0 becomes 2, which leaves room for
        // the non-zero template sample. A DefaultUpperFreq of 0 becomes 1, which keeps the signal
        // duration division positive.
        var sampleCount = Math.Max(2, options.DefaultSampleCount);
        var upperFreq = Math.Max(1, options.DefaultUpperFreq);

        // Only bindings for the chosen route are kept. When a parameter has several bindings on
        // that route, the one with the lowest SortOrder is used, and OrderBy is stable, so ties
        // keep batch order.
        var bindings = batch.Bindings
            .Where(x => x.DiagnosticRouteId == diagnosticRouteId)
            .GroupBy(x => x.DiagnosisParameterId)
            .ToDictionary(x => x.Key, x => x.OrderBy(y => y.SortOrder).First());

        // Keys are built from the input kind, numbers and enum names, and they are compared
        // without regard to case.
        var scalarInputs = new Dictionary<string, DiagnosticLegacyDryRunScalarInput>(StringComparer.OrdinalIgnoreCase);
        var spectrumInputs = new Dictionary<string, DiagnosticLegacyDryRunSamplesInput>(StringComparer.OrdinalIgnoreCase);
        var signalInputs = new Dictionary<string, DiagnosticLegacyDryRunSamplesInput>(StringComparer.OrdinalIgnoreCase);

        // Parameters are ordered by their binding's SortOrder, and unbound ones count as 0; ties
        // are broken by id. Order matters because scalar and spectrum entries keep whichever
        // parameter reaches a key first, including its tag address.
        foreach (var parameter in batch.Parameters
                     .OrderBy(x => GetSortOrder(bindings, x.Id))
                     .ThenBy(x => x.Id))
        {
            if (!parameter.Enabled)
                continue;

            // A parameter with no binding on this route is still used if it has no route of its
            // own or its own route matches. It is skipped only when it names a different route.
            var binding = bindings.TryGetValue(parameter.Id, out var routeBinding) ? routeBinding : null;
            if (binding is null &&
                parameter.DiagnosticRouteId.HasValue &&
                parameter.DiagnosticRouteId != diagnosticRouteId)
            {
                continue;
            }

            AddParameterInputs(parameter, binding, uid, date, sampleCount, upperFreq, options.DefaultScalarValue,
                scalarInputs, spectrumInputs, signalInputs);
        }

        return new DiagnosticLegacyDryRunInput(
            Uid: uid,
            DiagnosticRouteId: diagnosticRouteId,
            Date: date,
            Scalars: scalarInputs.Values
                .OrderBy(x => x.RouteItemId)
                .ThenBy(x => x.ChannelNo)
                .ToArray(),
            Spectra: spectrumInputs.Values
                .OrderBy(x => x.RouteItemId)
                .ThenBy(x => x.ChannelNo)
                .ThenBy(x => x.Direction)
                .ThenBy(x => x.FrequencyType)
                .ToArray(),
            Signals: signalInputs.Values
                .OrderBy(x => x.RouteItemId)
                .ThenBy(x => x.ChannelNo)
                .ToArray());
    }

    private static void AddParameterInputs(
        DiagnosisParameterRecord parameter,
        DiagnosisRouteParameterBinding? binding,
        int uid,
        DateTimeOffset date,
        int sampleCount,
        int upperFreq,
        double defaultScalarValue,
        IDictionary<string, DiagnosticLegacyDryRunScalarInput> scalarInputs,
        IDictionary<string, DiagnosticLegacyDryRunSamplesInput> spectrumInputs,
        IDictionary<string, DiagnosticLegacyDryRunSamplesInput> signalInputs)
    {
        // The route item falls back from the binding to the parameter's own value and finally to
        // the parameter id, so it always has a value.
        var routeItemId = binding?.RouteItemId ?? parameter.RouteItemId ?? parameter.Id;
        var channelNo = ResolveChannelNo(parameter, binding, routeItemId);
        // When neither the binding nor the parameter has a tag address, one is synthesized from
        // the uid and the resolved channel number.
        var tagAddr = binding?.SourceTagAddr ?? parameter.SourceTagAddr ?? $"Unit {uid} Ch {channelNo}";

        // One parameter can contribute several inputs. Requirements of any kind other than Scalar,
        // Signal and Spectrum match no case and add nothing.
        foreach (var requirement in parameter.Processor.GetInputRequirements())
        {
            switch (requirement.Kind)
            {
                case ProcessorInputKind.Scalar:
                    AddScalar(scalarInputs, routeItemId, channelNo, defaultScalarValue, date, tagAddr);
                    break;
                case ProcessorInputKind.Signal:
                    AddSignal(signalInputs, parameter, requirement, routeItemId, channelNo, date, tagAddr, sampleCount, upperFreq);
                    break;
                case ProcessorInputKind.Spectrum:
                    AddSpectra(spectrumInputs, parameter.Processor.ProcFlags, requirement, routeItemId, channelNo, date, tagAddr, sampleCount, upperFreq);
                    break;
                // ProcessorInputKind.Previous не материализуется.
            }
        }
    }

    private static void AddScalar(
        IDictionary<string, DiagnosticLegacyDryRunScalarInput> inputs,
        int routeItemId,
        int channelNo,
        double value,
        DateTimeOffset date,
        string tagAddr)
    {
        // The first parameter to reach a route item and channel fixes the scalar. Its value is
        // always the configured default, with quality 0 and the build date as timestamp.
        var key = $"scalar:{routeItemId}:{channelNo}";
        if (inputs.ContainsKey(key))
            return;

        inputs[key] = new DiagnosticLegacyDryRunScalarInput(
            RouteItemId: routeItemId,
            ChannelNo: channelNo,
            Value: value,
            Ts: date,
            Quality: 0,
            TagAddr: tagAddr);
    }

    private static void AddSignal(
        IDictionary<string, DiagnosticLegacyDryRunSamplesInput> inputs,
        DiagnosisParameterRecord parameter,
        ProcessorInputRequirement requirement,
        int routeItemId,
        int channelNo,
        DateTimeOffset date,
        string tagAddr,
        int sampleCount,
        int upperFreq)
    {
        // Signals merge differently from scalars. An existing entry is replaced only when the new
        // averaging count is strictly larger, and then the new variant is taken with it. Example:
        // RMS with avg 1, then Peak with avg 4, gives Peak with avg 4; a later avg 4 changes
        // nothing.
        var key = $"signal:{routeItemId}:{channelNo}";
        var avgCount = ResolveSignalAvgCount(parameter);
        // The duration is the sample count divided by the upper frequency, in seconds; for
        // example, 2048 samples at 1000 gives 2.048 s.
        var duration = BuildSignalDuration(sampleCount, upperFreq);
        var variant = ResolveSignalVariant(parameter, requirement);

        if (inputs.TryGetValue(key, out var existing))
        {
            if (avgCount > existing.AvgCount)
            {
                inputs[key] = existing with
                {
                    AvgCount = avgCount,
                    SpectrumVariant = variant,
                    Duration = existing.Duration ?? duration
                };
            }

            return;
        }

        inputs[key] = new DiagnosticLegacyDryRunSamplesInput(
            RouteItemId: routeItemId,
            ChannelNo: channelNo,
            Samples: BuildTemplateSamples(sampleCount),
            UpperFreq: upperFreq,
            Ts: date,
            Duration: duration,
            TagAddr: tagAddr,
            SpectrumVariant: variant,
            AcsMode: "Signal",
            FrequencyType: null,
            Direction: null,
            AvgCount: avgCount);
    }

    private static void AddSpectra(
        IDictionary<string, DiagnosticLegacyDryRunSamplesInput> inputs,
        LegacyProcFlags flags,
        ProcessorInputRequirement requirement,
        int routeItemId,
        int channelNo,
        DateTimeOffset date,
        string tagAddr,
        int sampleCount,
        int upperFreq)
    {
        // One entry is produced per direction and frequency type pair. For example, FullSpectra
        // with LowHigh and no direction mask gives four entries: Vert/Low, Vert/High, Horz/Low and
        // Horz/High.
        var directions = ResolveDirections(flags, requirement).ToArray();
        var frequencyTypes = ResolveFrequencyTypes(flags).ToArray();
        var acsMode = ResolveAcsMode(flags, requirement.SpectrumMode).ToString();

        foreach (var direction in directions)
            foreach (var frequencyType in frequencyTypes)
            {
                var directionText = direction?.ToString() ?? "Any";
                var frequencyTypeText = frequencyType?.ToString() ?? "Undefined";
                // The key includes the ACS mode, so spectra of different modes on the same channel
                // coexist. Null parts are written as "Any" and "Undefined" so they still form
                // distinct keys.
                var key = $"spectrum:{routeItemId}:{channelNo}:{acsMode}:{directionText}:{frequencyTypeText}";
                if (inputs.ContainsKey(key))
                    continue;

                // Spectrum placeholders carry no duration and a fixed averaging count of 1, unlike
                // signals.
                inputs[key] = new DiagnosticLegacyDryRunSamplesInput(
                    RouteItemId: routeItemId,
                    ChannelNo: channelNo,
                    Samples: BuildTemplateSamples(sampleCount),
                    UpperFreq: upperFreq,
                    Ts: date,
                    Duration: null,
                    TagAddr: tagAddr,
                    SpectrumVariant: BuildSpectrumVariant(acsMode, direction, frequencyType),
                    AcsMode: acsMode,
                    FrequencyType: frequencyType?.ToString(),
                    Direction: direction?.ToString(),
                    AvgCount: 1);
            }
    }

    private static IEnumerable<Direction?> ResolveDirections(
        LegacyProcFlags flags,
        ProcessorInputRequirement requirement)
    {
        var directions = new List<Direction?>();
        var mask = requirement.DirectionMask;

        // A mask equal to Any is treated like an empty mask, so it yields no explicit directions
        // and falls through to the flag-based default.
        if ((mask & ProcessorDirectionMask.Vertical) != 0 && mask != ProcessorDirectionMask.Any)
            directions.Add(Direction.Vert);
        if ((mask & ProcessorDirectionMask.Horizontal) != 0 && mask != ProcessorDirectionMask.Any)
            directions.Add(Direction.Horz);
        if ((mask & ProcessorDirectionMask.Axial) != 0 && mask != ProcessorDirectionMask.Any)
            directions.Add(Direction.Axial);

        if (directions.Count > 0)
            return directions;

        // With no explicit directions, FullSpectra gives Vert and Horz (not Axial). Otherwise a
        // single null direction is returned, which means "Any" in keys.
        return (flags & LegacyProcFlags.FullSpectra) != 0
            ? new[] { (Direction?)Direction.Vert, Direction.Horz }
            : new[] { (Direction?)null };
    }

    /// <summary>
    /// Only the frequency bits are compared, and the order of Low and High follows the flag. Any
    /// other combination gives one null frequency type.
    /// </summary>
    private static IEnumerable<AcsFreqType?> ResolveFrequencyTypes(LegacyProcFlags flags)
        => (flags & LegacyProcFlags.FreqMask) switch
        {
            LegacyProcFlags.LowFreq => new[] { (AcsFreqType?)AcsFreqType.Low },
            LegacyProcFlags.HighFreq => new[] { (AcsFreqType?)AcsFreqType.High },
            LegacyProcFlags.LowHigh => new[] { (AcsFreqType?)AcsFreqType.Low, AcsFreqType.High },
            LegacyProcFlags.HighLow => new[] { (AcsFreqType?)AcsFreqType.High, AcsFreqType.Low },
            _ => new[] { (AcsFreqType?)null }
        };

    /// <summary>
    /// Legacy flags take precedence in the order Rounded, then Standard, then Ordinary. The mode
    /// requested by the processor is consulted only when none of those flags is set.
    /// </summary>
    private static AcsMode ResolveAcsMode(LegacyProcFlags flags, ProcessorSpectrumMode requestedMode)
    {
        if ((flags & LegacyProcFlags.RndSpectra) != 0)
            return AcsMode.Rounded;

        if ((flags & LegacyProcFlags.FullSpectra) != 0)
            return AcsMode.Standard;

        if ((flags & LegacyProcFlags.OrdSpectra) != 0)
            return AcsMode.Ordinary;

        return requestedMode switch
        {
            ProcessorSpectrumMode.Envelope => AcsMode.Rounded,
            ProcessorSpectrumMode.Full => AcsMode.Standard,
            _ => AcsMode.Ordinary
        };
    }

    /// <summary>
    /// Null parts are omitted. For example, Standard with Vert and Low gives "Standard_Vert_Low",
    /// while Ordinary with neither gives "Ordinary".
    /// </summary>
    private static string BuildSpectrumVariant(string acsMode, Direction? direction, AcsFreqType? frequencyType)
    {
        var parts = new List<string> { acsMode };

        if (direction.HasValue)
            parts.Add(direction.Value.ToString());

        if (frequencyType.HasValue)
            parts.Add(frequencyType.Value.ToString());

        return string.Join('_', parts);
    }

    private static string ResolveSignalVariant(DiagnosisParameterRecord parameter, ProcessorInputRequirement requirement)
    {
        // Either the legacy processing scheme or the requirement's value kind is enough to select
        // the peak variant.
        if (parameter.Processor.ProcScheme == LegacyProcScheme.SignalPeak ||
            requirement.ValueKind == ProcessorValueKind.Peak)
        {
            return "SignalPeak";
        }

        return "SignalRms";
    }

    private static int ResolveSignalAvgCount(DiagnosisParameterRecord parameter)
    {
        // Aliases are tried in the listed order and the first one present wins. A non-finite value
        // under an earlier alias therefore yields 1 even when a later alias holds a usable number.
        var value = ResolveLegacyVariable(parameter,
            "signalNumAvg", "sigNumAvg", "numAvg", "avgCycles", "cycleAvgCount");

        if (value is null || !double.IsFinite(value.Value))
            return 1;

        // Values are rounded half away from zero and then raised to at least 1. For example, 2.5
        // becomes 3, while 0.4 or any negative value becomes 1.
        return Math.Max(1, (int)Math.Round(value.Value, MidpointRounding.AwayFromZero));
    }

    private static double? ResolveLegacyVariable(DiagnosisParameterRecord parameter, params string[] aliases)
    {
        if (parameter.LegacyVariables is null)
            return null;

        foreach (var alias in aliases)
        {
            if (parameter.LegacyVariables.TryGetValue(alias, out var value))
                return value;
        }

        return null;
    }

    private static TimeSpan BuildSignalDuration(int sampleCount, int sampleRate)
    {
        // Non-positive inputs give a zero duration instead of a negative or infinite one.
        if (sampleCount <= 0 || sampleRate <= 0)
            return TimeSpan.Zero;

        return TimeSpan.FromSeconds(sampleCount / (double)sampleRate);
    }

    private static float[] BuildTemplateSamples(int sampleCount)
    {
        // The array has at least two elements. For example, a count of 4 gives [0, 1, 0, 0].
        var samples = new float[Math.Max(2, sampleCount)];

        // Чтобы RMS-вычисления не получали нулевую амплитуду,
        // шаблон содержит единственный ненулевой отсчёт.
        if (samples.Length > 1)
            samples[1] = 1f;

        return samples;
    }

    private static int ResolveDiagnosticRouteId(
        DiagnosisParameterImportBatch batch,
        int? explicitRouteId)
    {
        // A positive explicit route wins, and zero or negative values are ignored. Otherwise the
        // smallest positive route among the bindings is used, then the smallest among the
        // parameters' own routes. If none is found, the method throws and asks for --route.
        if (explicitRouteId is > 0)
            return explicitRouteId.Value;

        var routeIds = batch.Bindings
            .Select(x => x.DiagnosticRouteId)
            .Where(x => x > 0)
            .Distinct()
            .OrderBy(x => x)
            .ToArray();

        if (routeIds.Length > 0)
            return routeIds[0];

        routeIds = batch.Parameters
            .Select(x => x.DiagnosticRouteId ?? 0)
            .Where(x => x > 0)
            .Distinct()
            .OrderBy(x => x)
            .ToArray();

        if (routeIds.Length > 0)
            return routeIds[0];

        throw new InvalidOperationException("Не удалось определить diagnosticRouteId для шаблона входных данных. Укажите --route.");
    }

    private static int ResolveChannelNo(DiagnosisParameterRecord parameter, DiagnosisRouteParameterBinding? binding, int fallback)
    {
        // The channel is the last positive number in the processor's channel id, then in the
        // binding's tag, then in the parameter's tag. For example, "Unit 3 Ch 12" gives 12.
        // Failing all three, the route item id is used, raised to at least 1.
        var channelNo =
            TryParseLastPositiveInt(parameter.Processor.ChannelId) ??
            TryParseLastPositiveInt(binding?.SourceTagAddr) ??
            TryParseLastPositiveInt(parameter.SourceTagAddr);

        return channelNo is > 0 ? channelNo.Value : Math.Max(1, fallback);
    }

    private static int? TryParseLastPositiveInt(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // Each run of digits is accumulated as a number, and the last run above zero is kept. For
        // example, "A7-00" gives 7 and "Ch 0" gives null. A run beyond the int range throws
        // OverflowException because of checked arithmetic.
        int? last = null;
        var current = 0;
        var hasDigits = false;

        foreach (var ch in value)
        {
            if (char.IsDigit(ch))
            {
                hasDigits = true;
                current = checked(current * 10 + (ch - '0'));
            }
            else if (hasDigits)
            {
                if (current > 0)
                    last = current;

                current = 0;
                hasDigits = false;
            }
        }

        if (hasDigits && current > 0)
            last = current;

        return last;
    }

    /// <summary>
    /// Parameters without a binding on the chosen route sort as 0.
    /// </summary>
    private static int GetSortOrder(
        IReadOnlyDictionary<int, DiagnosisRouteParameterBinding> bindings,
        int parameterId)
    {
        return bindings.TryGetValue(parameterId, out var binding)
            ? binding.SortOrder
            : 0;
    }
}
