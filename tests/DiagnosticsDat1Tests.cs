/*
 * Builds a small legacy acoustic file byte by byte in a temporary folder and runs the import
 * tool's dat1 commands on it through DiesTool.Run, reading each command's JSON from its --out
 * file. MakeDat1 writes three header strings and three records. The tests check inspection counts
 * and names, exported samples and the route map, and the config export linked back to the
 * measurements. They also check token matching in the linker, the handling of truncated files, and
 * the scalar scan and RMS analysis. Every test writes into the same per-instance folder, which
 * Dispose removes.
 */
using System.Text;
using System.Text.Json.Nodes;
using Xunit;
using static Galvotra.Tests.DiesTool;

namespace Galvotra.Tests;

/// <summary>
/// The .dat1 commands of GalvotraDiesImport on a small legacy DIES file written here from the layout
/// the inspector reads: MFC CStrings, then per acoustic record a "CAcsMode" part and its tail (OLE
/// date, serial, low/high, two coefficients, a counted byte array of float32 samples).
/// </summary>
public class DiagnosticsDat1Tests : IDisposable
{
    /// <summary>
    /// Written into each record as an OLE automation date; the inspection reports it back as a UTC
    /// time.
    /// </summary>
    static readonly DateTime MeasuredAt = new(2019, 8, 3, 10, 0, 0);
    static readonly float[] Spectrum = [0f, 1f, 2f, 3f, 4f, 5f, 6f, 7f];
    /// <summary>
    /// 16 samples of sin(i / 2), so the signal's packed data is 16 * 4 = 64 bytes.
    /// </summary>
    static readonly float[] Signal = Enumerable.Range(0, 16).Select(i => (float)Math.Sin(i / 2.0)).ToArray();
    /// <summary>
    /// The export test compares this value to three decimals, because the float widened to double
    /// is not exactly 14.666.
    /// </summary>
    const float Scalar = 14.666f;

    readonly string dir = Directory.CreateTempSubdirectory("dies-dat1-").FullName;

    /// <summary>
    /// Code page 1251, used by CString, is available on .NET only after this provider is
    /// registered; the static constructor runs before any test of the class.
    /// </summary>
    static DiagnosticsDat1Tests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    string PathOf(string name) => Path.Combine(dir, name);

    /// <summary>
    /// Appends --out, fails with the command's error text on a non-zero exit code, and parses the
    /// file the command wrote.
    /// </summary>
    JsonNode RunToJson(string outName, params string[] args)
    {
        var (exitCode, _, error) = Run([.. args, "--out", PathOf(outName)]);
        Assert.True(exitCode == 0, error);
        return JsonNode.Parse(File.ReadAllText(PathOf(outName)))!;
    }

    /// <summary>Pt1 Vert Ordinary spectrum (Low, 1000 Hz), Pt2 Horiz signal (High, 1000 Hz), Pt3 Axial scalar.</summary>
    static byte[] MakeDat1()
    {
        // The type, direction and low/high bytes map to the names the inspect test expects; for
        // example, directions 1, 2 and 4 read as Vert, Horiz and Axial.
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        CString(w, "CElement");
        CString(w, "Насос 1");
        CString(w, "дефект подшипника");
        AcousticRecord(w, ptNo: 1, type: 1, mode: 1, direction: 1, units: 1, upperFreq: 1000, lowHigh: 1, Spectrum);
        AcousticRecord(w, ptNo: 2, type: 2, mode: 1, direction: 2, units: 1, upperFreq: 1000, lowHigh: 2, Signal);
        AcousticRecord(w, ptNo: 3, type: 3, mode: 1, direction: 4, units: 2, upperFreq: 0, lowHigh: 0, [Scalar]);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes a length byte followed by the code page 1251 bytes; the byte cast limits a string to
    /// 255 bytes.
    /// </summary>
    static void CString(BinaryWriter w, string text)
    {
        var bytes = Encoding.GetEncoding(1251).GetBytes(text);
        w.Write((byte)bytes.Length);
        w.Write(bytes);
    }

    /// <summary>
    /// Each field's width follows the static type of its argument: ptNo is a two-byte short, the
    /// literal 1 a four-byte int, upperFreq an int, and the byte parameters single bytes.
    /// </summary>
    static void AcousticRecord(BinaryWriter w, short ptNo, byte type, byte mode, byte direction, byte units, int upperFreq, byte lowHigh, float[] samples)
    {
        CString(w, "CAcsMode");
        CString(w, "U-17");
        w.Write(ptNo);
        w.Write(1); // enabled
        w.Write(type);
        w.Write(mode);
        w.Write(direction);
        w.Write(units);
        w.Write((byte)0); // scale
        w.Write((byte)1); // input
        w.Write((short)7); // devType
        w.Write(samples.Length); // size
        w.Write(upperFreq);
        w.Write(0f); // filter frequency
        w.Write((short)1); // numAvg
        w.Write((short)0); // synch
        w.Write((byte)0); // gain code
        CString(w, $"точка {ptNo}");
        // The tail starts here: an 8-byte date, a 2-byte serial, a 1-byte low/high, two 4-byte
        // floats and a 2-byte length. That is 21 bytes before the samples, so the scalar's tail is
        // 21 + 4 = 25 bytes.
        w.Write(MeasuredAt.ToOADate());
        w.Write((short)ptNo); // serial
        w.Write(lowHigh);
        w.Write(0f); // sum coefficient
        w.Write(1f); // multiplier
        // The byte count of the packed samples, four per float.
        w.Write((ushort)(samples.Length * 4));
        foreach (var sample in samples)
            w.Write(sample);
    }

    string WriteDat1(byte[] data, string name = "dv-test.dat1")
    {
        File.WriteAllBytes(PathOf(name), data);
        return PathOf(name);
    }

    [Fact]
    public void InspectFindsTheAcsModeRecordsAndCounts()
    {
        var file = WriteDat1(MakeDat1());
        var inspection = RunToJson("inspection.json", "inspect-dies-dat1", "--file", file, "--markdown", PathOf("inspection.md"));

        var summary = inspection["summary"]!;
        // All three records are counted and judged plausible, one of each kind.
        Assert.Equal(3, (int)summary["acsModeCount"]!);
        Assert.Equal(3, (int)summary["plausibleAcsModeCount"]!);
        Assert.Equal(3, (int)summary["plausibleAcousticCandidateCount"]!);
        Assert.Equal([1, 1, 1], new[] { "spectrumCandidateCount", "signalCandidateCount", "scalarCandidateCount" }.Select(x => (int)summary[x]!));
        Assert.Equal("U-17", (string)summary["probableUnitId"]!);
        Assert.Equal("Насос 1", (string)summary["probableUnitName"]!);
        Assert.True((bool)summary["hasDiagnosticText"]!);
        Assert.True((bool)inspection["looksLikeDat1"]!);

        var modes = inspection["acsModes"]!.AsArray();
        Assert.Equal(["Vert", "Horiz", "Axial"], modes.Select(x => (string)x!["directionName"]!));
        Assert.Equal(["Spectrum", "Signal", "Scalar"], modes.Select(x => (string)x!["typeName"]!));
        Assert.Equal("точка 2", (string)modes[1]!["comment"]!);
        Assert.Equal(1000, (int)modes[0]!["upperFreq"]!);

        var candidate = inspection["acousticCandidates"]![1]!;
        Assert.Equal("High", (string)candidate["lowHighName"]!);
        // The signal is the second candidate; its 16 floats give 64 packed bytes.
        Assert.Equal(64, (int)candidate["packedDataLength"]!);
        // The OLE date was written without a zone and is compared as UTC.
        Assert.Equal(new DateTimeOffset(MeasuredAt, TimeSpan.Zero), DateTimeOffset.Parse((string)candidate["measurementTime"]!));
        Assert.Contains(inspection["classMarkers"]!.AsArray(), x => (string)x!["name"]! == "CAcsMode" && (int)x["count"]! == 3);
        Assert.Contains("CAcsMode records: 3; plausible=3", File.ReadAllText(PathOf("inspection.md")));
    }

    [Fact]
    public void ExportMeasurementsWritesTheSamples()
    {
        var file = WriteDat1(MakeDat1());
        // Passes uid 17 and route 7001; --route-map also writes the route item map read below.
        var export = RunToJson("measurements.json", "export-dies-dat1-measurements", "--file", file, "--uid", "17", "--route", "7001", "--route-map", PathOf("route-map.json"));

        var input = export["input"]!;
        Assert.Equal(17, (int)input["uid"]!);
        Assert.Equal(Spectrum, input["spectra"]![0]!["samples"]!.AsArray().Select(x => (float)x!));
        Assert.Equal(Signal, input["signals"]![0]!["samples"]!.AsArray().Select(x => (float)x!));
        Assert.Equal(Scalar, (double)input["scalars"]![0]!["value"]!, 3);
        Assert.Equal("Ordinary", (string)input["spectra"]![0]!["acsMode"]!);
        // The export spells the horizontal direction Horz, while the inspection uses Horiz.
        Assert.Equal("Horz", (string)input["signals"]![0]!["direction"]!);

        Assert.Equal(3, export["records"]!.AsArray().Count);
        Assert.All(export["records"]!.AsArray(), x => Assert.True((bool)x!["unpacked"]!));
        var routeMap = JsonNode.Parse(File.ReadAllText(PathOf("route-map.json")))!;
        var items = routeMap["routeItems"]!.AsArray();
        Assert.Equal(3, items.Count);
        Assert.Equal(3, items.Select(x => (int)x!["routeItemId"]!).Distinct().Count());
        // The tag address joins the unit id, point, direction, mode, low/high and upper frequency.
        Assert.Equal("U-17 Pt1 Vert Ordinary Low 1000Hz", (string)items.Single(x => (int)x!["ptNo"]! == 1)!["tagAddr"]!);
    }

    [Fact]
    public void ConfigExportParametersLinkToTheMeasurementsByRoute()
    {
        var file = WriteDat1(MakeDat1());
        // Writes both the config JSON and a legacy export with one binding per record, which is
        // linked against below.
        var config = RunToJson("config.json", "export-dies-dat1-config", "--file", file, "--route", "7001", "--legacy-export-out", PathOf("legacy-export.json"));
        Assert.Equal(3, (int)config["summary"]!["legacyExportBindingCount"]!);
        // Synthesised spectrum parameters use the RMS scheme, not scheme A.
        Assert.Equal(2, (int)config["diagnosticParameters"]![0]!["procScheme"]!);
        // The measurements are exported without a route; the link command is given the route
        // instead.
        RunToJson("measurements.json", "export-dies-dat1-measurements", "--file", file);

        var report = RunToJson("link.json", "link-dies-dat1-measurements", "--file", PathOf("legacy-export.json"), "--measurements", PathOf("measurements.json"), "--route", "7001");
        Assert.Equal(3, (int)report["summary"]!["matchedBindingCount"]!);
        // Every binding is matched through its exact SourceTagAddr.
        Assert.All(report["bindings"]!.AsArray(), x => Assert.Contains("exact SourceTagAddr", (string)x!["bestMatch"]!["reason"]!));
        Assert.All(report["routeItems"]!.AsArray(), x => Assert.True((bool)x!["hasBindingMatch"]!));
    }

    [Fact]
    public void LinkerTokensMustStandAlone()
    {
        var file = WriteDat1(MakeDat1());
        RunToJson("measurements.json", "export-dies-dat1-measurements", "--file", file);
        // The name holds pt12 and 10000, which contain Pt1 and 1000 from the first route item's
        // address only as parts of longer tokens.
        var legacy = new JsonObject
        {
            ["uid"] = 17,
            ["parameters"] = new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "износ max pt12 10000" }),
            ["bindings"] = new JsonArray(new JsonObject { ["diagnosisParameterId"] = 1, ["diagnosticRouteId"] = 7001 }),
        };
        File.WriteAllText(PathOf("legacy.json"), legacy.ToJsonString());

        var report = RunToJson("link.json", "link-dies-dat1-measurements", "--file", PathOf("legacy.json"), "--measurements", PathOf("measurements.json"));
        var binding = report["bindings"]![0]!;
        // Neither a match nor a suggestion results, so partial tokens count for nothing.
        Assert.False((bool)binding["isMatched"]!);
        Assert.Empty(binding["suggestions"]!.AsArray());
    }

    [Fact]
    public void TruncatedFileIsReportedNotThrown()
    {
        var data = MakeDat1();
        // Dropping the last two bytes leaves the scalar's four packed bytes two bytes short.
        var file = WriteDat1(data[..^2], "truncated.dat1");
        var inspection = RunToJson("inspection.json", "inspect-dies-dat1", "--file", file);
        var last = inspection["acousticCandidates"]!.AsArray().Last()!;
        Assert.False((bool)last["isPlausible"]!);
        Assert.Contains("packedData", (string)last["problem"]!);

        var export = RunToJson("measurements.json", "export-dies-dat1-measurements", "--file", file);
        // Only the two complete records are exported.
        Assert.Equal(2, (int)export["summary"]!["exportedCount"]!);

        // The scalar's tail is 25 bytes; cutting 20 more ends the file inside its CAcsMode part,
        // which is then not read at all.
        var cut = WriteDat1(data[..(data.Length - 25 - 20)], "cut.dat1");
        Assert.Equal(2, (int)RunToJson("cut.json", "inspect-dies-dat1", "--file", cut)["summary"]!["acsModeCount"]!);
        // Even a three-byte file is inspected with exit code 0.
        Assert.Equal(0, Run("inspect-dies-dat1", "--file", WriteDat1([1, 2, 3], "tiny.dat1")).ExitCode);
    }

    [Fact]
    public void ScalarScanAndRmsAnalysisUseTheExportedData()
    {
        var file = WriteDat1(MakeDat1());
        var scan = RunToJson("scan.json", "scan-dies-acoustic-scalars", "--file", file, "--expected-values", "14.666");
        var scalar = scan["scalarCandidates"]!.AsArray().Single()!;
        // The scalar unpacks to the expected value, and the summary counts at least one raw hit of
        // it.
        Assert.Equal("14.666", (string)scalar["unpackedValue"]!);
        Assert.True((bool)scalar["matchesExpectedValue"]!);
        Assert.True((int)scan["summary"]!["rawExpectedValueHitCount"]! >= 1);

        RunToJson("measurements.json", "export-dies-dat1-measurements", "--file", file);
        // Runs the RMS analysis on the exported measurements and also writes Markdown and CSV
        // reports.
        var report = RunToJson("rms.json", "analyze-dies-rms-parameters", "--input", PathOf("measurements.json"),
            "--right", "1000", "--required-upper-freq", "1000", "--target-points", "1", "--markdown", PathOf("rms.md"), "--csv", PathOf("rms.csv"));
        Assert.Equal(1, (int)report["summary"]!["spectrumInputCount"]!);
        Assert.Equal(1, (int)report["summary"]!["scalarInputCount"]!);
        var row = report["rows"]!.AsArray().Single(x => (string)x!["sourceKind"]! == "spectrum")!;
        // The spectrum record was written with units byte 1, which is reported as Accel.
        Assert.Equal("Accel", (string)row["unitsName"]!);
        // The samples 0..7 are not all zero, so the RMS is positive.
        Assert.True((double)row["value"]! > 0);
        Assert.True(File.Exists(PathOf("rms.md")) && File.Exists(PathOf("rms.csv")));
    }

    [Fact]
    public void RmsAnalysisCountsOnlySpectraAsCalculatedSpectrumRms()
    {
        RunToJson("measurements.json", "export-dies-dat1-measurements", "--file", WriteDat1(MakeDat1()));
        var report = RunToJson("rms.json", "analyze-dies-rms-parameters", "--input", PathOf("measurements.json"));
        // Of the three inputs, only the spectrum counts here; the signal and the scalar do not.
        Assert.Equal(1, (int)report["summary"]!["calculatedSpectrumRmsCount"]!);
    }

    /// <summary>
    /// Deletes the temporary folder and everything the commands wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);
}
