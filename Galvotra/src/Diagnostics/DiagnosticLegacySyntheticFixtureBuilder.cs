/*
 * Builds an in-memory synthetic diagnosis fixture with no real data behind it: a legacy parameter
 * export, a matching dry-run input, and the command lines that run the import tool over files
 * holding them. Each of three optional blocks (scalar, spectrum, signal) adds one parameter, one
 * route binding and one sample input. Within a block these share an id chain: parameter 101, 102
 * or 103 is bound to route item 11, 12 or 13, and the sample input uses that route item and tag
 * address. That chain is what joins the export to the run input. Two helpers generate the sample
 * arrays.
 */
namespace Galvotra.Diagnostics;

public static class DiagnosticLegacySyntheticFixtureBuilder
{
    public static DiagnosticLegacySyntheticFixture Build( DiagnosticLegacySyntheticFixtureOptions? options = null )
    {
        options ??= new DiagnosticLegacySyntheticFixtureOptions();

        // Non-positive ids fall back to fixed defaults, so options left at zero still give usable
        // ids; for example, Uid 0 becomes 9001 and the tags read "Unit 9001 Ch 1".
        var uid = options.Uid > 0 ? options.Uid : 9001;
        var diagnosticRouteId = options.DiagnosticRouteId > 0 ? options.DiagnosticRouteId : 7001;
        var date = options.Date ?? new DateTimeOffset( 2026, 1, 1, 0, 0, 0, TimeSpan.Zero );
        // Floors keep the buffers from being too small: SampleCount 4 becomes 8 and UpperFreq 0
        // becomes 10. At exactly 8 samples the spectrum helper places no peaks, so the spectrum
        // stays flat.
        var sampleCount = Math.Max( 8, options.SampleCount );
        var upperFreq = Math.Max( 10, options.UpperFreq );
        var parameters = new List<LegacyDiesDiagnosisParameterDto>();
        var bindings = new List<LegacyDiesDiagnosisRouteBindingDto>();
        var scalarSamples = new List<DiagnosticLegacyDryRunScalarInput>();
        var spectrumSamples = new List<DiagnosticLegacyDryRunSamplesInput>();
        var signalSamples = new List<DiagnosticLegacyDryRunSamplesInput>();
        // Pre-incremented per binding, so sort orders run 1, 2, 3 in the order the blocks are
        // included; with scalar off, the spectrum binding gets 1.
        var bindingId = 0;

        if( options.IncludeScalar )
        {
            parameters.Add( new LegacyDiesDiagnosisParameterDto(
                Id: 101,
                Name: "Synthetic scalar vibration",
                Kind: "Scalar",
                SortOrder: 0,
                HiLimit: 10,
                LoLimit: 1,
                Processor: new LegacyDiesProcessorDto( "SyntheticScalarDP", "Ch 1", 0, false, false, null, null, null, null, null, null, null, null, 33554432, 11, 0, 0 ) ) );

            // RouteItemId and SourceTagAddr here must equal those on the sample input below;
            // changing only one side breaks the link between parameter and sample.
            bindings.Add( new LegacyDiesDiagnosisRouteBindingDto(
                DiagnosisParameterId: 101,
                DiagnosticRouteId: diagnosticRouteId,
                RouteItemId: 11,
                SourceTagAddr: $"Unit {uid} Ch 1",
                SortOrder: ++bindingId ) );

            scalarSamples.Add( new DiagnosticLegacyDryRunScalarInput(
                RouteItemId: 11,
                ChannelNo: 1,
                Value: 4.2,
                Ts: date,
                TagAddr: $"Unit {uid} Ch 1" ) );
        }

        if( options.IncludeSpectrum )
        {
            parameters.Add( new LegacyDiesDiagnosisParameterDto(
                Id: 102,
                Name: "Synthetic spectrum peak",
                Kind: "A",
                SortOrder: 0,
                HiLimit: 25,
                LoLimit: 1,
                LegacyVariables: new Dictionary<string, double>( StringComparer.OrdinalIgnoreCase ) { ["spinFreq"] = 10, ["maxSpeed"] = 100 },
                Processor: new LegacyDiesProcessorDto( "SyntheticCADP", "Ch 2", 0, false, false, null, null, null, null, null, null, null, null, 1081345, 4, 0, 0 ) ) );

            bindings.Add( new LegacyDiesDiagnosisRouteBindingDto(
                DiagnosisParameterId: 102,
                DiagnosticRouteId: diagnosticRouteId,
                RouteItemId: 12,
                SourceTagAddr: $"Unit {uid} Ch 2",
                SortOrder: ++bindingId ) );

            spectrumSamples.Add( new DiagnosticLegacyDryRunSamplesInput(
                RouteItemId: 12,
                ChannelNo: 2,
                Samples: BuildSpectrumSamples( sampleCount ),
                UpperFreq: upperFreq,
                Ts: date,
                Duration: TimeSpan.FromSeconds( 1 ),
                TagAddr: $"Unit {uid} Ch 2",
                AcsMode: AcsMode.Ordinary.ToString(),
                FrequencyType: AcsFreqType.High.ToString(),
                Direction: Direction.Horz.ToString() ) );
        }

        if( options.IncludeSignal )
        {
            parameters.Add( new LegacyDiesDiagnosisParameterDto(
                Id: 103,
                Name: "Synthetic signal RMS",
                Kind: "SignalRms",
                SortOrder: 0,
                HiLimit: 20,
                LoLimit: 1,
                LegacyVariables: new Dictionary<string, double>( StringComparer.OrdinalIgnoreCase ) { ["signalNumAvg"] = 1, ["signalCycleLength"] = sampleCount },
                Processor: new LegacyDiesProcessorDto( "SyntheticCSigProcessor", "Ch 3", 0, false, false, null, null, null, null, null, "0", "100", null, 0, 12, 0, 0 ) ) );

            bindings.Add( new LegacyDiesDiagnosisRouteBindingDto(
                DiagnosisParameterId: 103,
                DiagnosticRouteId: diagnosticRouteId,
                RouteItemId: 13,
                SourceTagAddr: $"Unit {uid} Ch 3",
                SortOrder: ++bindingId ) );

            signalSamples.Add( new DiagnosticLegacyDryRunSamplesInput(
                RouteItemId: 13,
                ChannelNo: 3,
                Samples: BuildSignalSamples( sampleCount ),
                UpperFreq: upperFreq,
                Ts: date,
                Duration: TimeSpan.FromSeconds( sampleCount / (double)upperFreq ),
                TagAddr: $"Unit {uid} Ch 3",
                AcsMode: "Signal" ) );
        }

        // Holds only the parameters and bindings from included blocks; with every flag off, both
        // lists are empty.
        var export = new LegacyDiesDiagnosisParameterExport(
            uid,
            parameters,
            bindings,
            "synthetic-dies-offline-smoke" );

        var runInput = new DiagnosticLegacyDryRunInput(
            uid,
            diagnosticRouteId,
            date,
            scalarSamples,
            spectrumSamples,
            signalSamples );

        // The commands assume the export and run input are saved under these file names. Each
        // later step reads files written by earlier ones, so the order matters.
        var commands = new[]
        {
            "GalvotraDiesImport validate --file synthetic-legacy-export.json",
            "GalvotraDiesImport compat-report --file synthetic-legacy-export.json --out synthetic-compat-report.json",
            "GalvotraDiesImport diagnose-file --file synthetic-legacy-export.json --input synthetic-diagnostic-inputs.json --out synthetic-dry-run-result.json",
            "GalvotraDiesImport analyze-diagnose-result --file synthetic-dry-run-result.json --out synthetic-dry-run-analysis.json --markdown synthetic-dry-run-analysis.md --csv synthetic-dry-run-analysis.csv",
            "GalvotraDiesImport export-unsupported-legacy --compat synthetic-compat-report.json --analysis synthetic-dry-run-analysis.json --out synthetic-unsupported.json --markdown synthetic-unsupported.md --csv synthetic-unsupported.csv"
        };

        return new DiagnosticLegacySyntheticFixture(
            "Synthetic offline fixture for scalar/spectrum/signal diagnosis smoke checks without real DIES data.",
            export,
            runInput,
            commands );
    }

    /// <summary>
    /// Produces a rising baseline of 0.05 + 0.001·i with tall values at the quarter and half
    /// positions. For count 32, index 0 is 0.05, index 8 becomes 7.5 and index 16 becomes 3.0.
    /// </summary>
    private static float[] BuildSpectrumSamples( int count )
    {
        var samples = new float[ count ];
        for( var i = 0; i < samples.Length; i++ )
        {
            var baseline = 0.05 + i * 0.001;
            samples[ i ] = (float)baseline;
        }

        // The size guards skip peaks on short buffers: count 8 gets none, and counts 9 through 16
        // get only the 7.5 peak.
        if( samples.Length > 8 )
            samples[ samples.Length / 4 ] = 7.5f;
        if( samples.Length > 16 )
            samples[ samples.Length / 2 ] = 3.0f;

        return samples;
    }

    /// <summary>
    /// Fills one full sine period centred on 4.0 with amplitude 2.0, so values span about 2 to 6.
    /// For count 8, index 0 is 4.0, index 2 is 6.0 and index 6 is 2.0. The angle uses i/count, so
    /// it stops one step short of 2π.
    /// </summary>
    private static float[] BuildSignalSamples( int count )
    {
        var samples = new float[ count ];
        for( var i = 0; i < samples.Length; i++ )
        {
            var angle = 2 * Math.PI * i / samples.Length;
            samples[ i ] = (float)( 4.0 + Math.Sin( angle ) * 2.0 );
        }

        return samples;
    }
}
