/*
 * Checks the processor-script evaluator and the prognosis quality builder through two helpers.
 * Evaluate builds a case-insensitive variable context, runs the script, fails the test unless the
 * status is Success and returns the value. Quality builds a history of evenly spaced fault-free
 * points and a prognosis result for a chosen model and severity, then has the builder grade it.
 */
using Galvotra.Diagnostics;
using Xunit;

namespace Galvotra.Tests;

public class DiagnosticsScriptTests
{
    static double? Evaluate(string script, params (string Name, double Value)[] variables)
    {
        // Variable names match regardless of case because the dictionary uses OrdinalIgnoreCase; a
        // name given twice in variables makes ToDictionary throw before any evaluation.
        var context = new ProcessorScriptContext(variables.ToDictionary(x => x.Name, x => x.Value, StringComparer.OrdinalIgnoreCase));
        var result = DiagnosticProcessorScriptEvaluator.TryEvaluate(script, context);
        // The evaluator's comment becomes the failure message, so a script that does not succeed
        // shows why.
        Assert.True(result.Status == ProcessorScriptStatus.Success, result.Comment);
        return result.Value;
    }

    [Fact]
    public void ComparisonWithoutSpacesIsAComparison()
    {
        Assert.Equal(1, Evaluate("x>5", ("x", 7)));
        Assert.Equal(0, Evaluate("x>5", ("x", 3)));
        Assert.Equal(1, Evaluate("x>=hi ? 1 : 0", ("x", 4), ("hi", 4)));
    }

    [Fact]
    public void VariableNamedReturnedKeepsItsName()
    {
        Assert.Equal(3, Evaluate("returned", ("returned", 3)));
        // The script assigns a = 1 and then evaluates returned + a = 3 + 1 = 4, so returned is
        // read as an ordinary variable and not as the return keyword.
        Assert.Equal(4, Evaluate("a = 1; returned + a", ("returned", 3)));
        // return followed by an expression yields that expression: 7 + 1 = 8.
        Assert.Equal(8, Evaluate("return x+1", ("x", 7)));
    }

    [Fact]
    public void SignOfANonFiniteArgumentIsUnsupported()
    {
        // sqrt(-1) is not finite, and sign of it must report Unsupported; TryEvaluate is called
        // directly because Evaluate would fail the test on any status other than Success.
        var result = DiagnosticProcessorScriptEvaluator.TryEvaluate("sign(sqrt(x))", new ProcessorScriptContext(new Dictionary<string, double> { ["x"] = -1 }));
        Assert.Equal(ProcessorScriptStatus.Unsupported, result.Status);
    }

    static DiagnosticPrognosisQuality Quality(int points, int aheadDays, string model, double forecastSeverity)
    {
        var start = new DateOnly(2025, 1, 1);
        // Points lie two days apart, each with no fault and severity 0; with points = 6 the last
        // one falls ten days after the first.
        var history = Enumerable.Range(0, points)
            .Select(i => new DiagnosticPrognosisHistoryPoint(start.AddDays(i * 2), FaultState.None, 0))
            .ToArray();
        // The prognosis date is aheadDays after the last history point, at midnight UTC; aheadDays
        // = 0 puts it on the last point itself.
        var date = new DateTimeOffset(history[^1].Date.AddDays(aheadDays).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
        var result = new DiagnosticPrognosisResult(true, FaultState.None, date, 0, forecastSeverity, 0, points, model, 1, [], "test");
        return DiagnosticPrognosisQualityBuilder.Build(result, history, date);
    }

    [Fact]
    public void HighQualityPrognosisIsReliable()
    {
        // Six points, a date five days past the history, the Linear model and no severity change.
        var quality = Quality(6, 5, "Linear", 0);
        Assert.Equal(DiagnosticDiagnosisQualityLevel.High, quality.Level);
        Assert.True(quality.IsReliable);
    }

    [Fact]
    public void LowQualityPrognosisIsNotReliable()
    {
        // Two points (12), a date inside the history (15), the fallback model (8), a severity jump of 2 (16): score 49.
        var quality = Quality(2, 0, "LinearFallback", 2);
        Assert.Equal(DiagnosticDiagnosisQualityLevel.Low, quality.Level);
        Assert.False(quality.IsReliable);
    }
}
