/*
 * Starts the built hub assembly through dotnet as a separate process with command-line options,
 * and checks its exit code and the combined standard output and error text. Each test passes -n
 * together with either a configuration file or -h.
 */
using System.Diagnostics;
using Xunit;

namespace Galvotra.Tests;

public class HubStartTests
{
    static (int ExitCode, string Output) RunHub(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(typeof(Hub).Assembly.Location);
        foreach (var arg in args)
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        // A hub that has not exited within 60 seconds fails the test.
        Assert.True(process.WaitForExit(60_000));
        return (process.ExitCode, stdout.Result + stderr.Result);
    }

    static string WriteIni(string text)
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void CheckOnlyAcceptsTheSampleConfiguration()
    {
        // The sample configuration is read from the test output directory.
        var sample = Path.Combine(AppContext.BaseDirectory, "galvotra.ini");
        Assert.Equal(0, RunHub("-n", "-f", sample).ExitCode);
    }

    [Fact]
    public void HelpPrintsTheOptionsInsteadOfStarting()
    {
        var (exitCode, output) = RunHub("-h", "-n");
        Assert.Equal(0, exitCode);
        Assert.Contains("Prints internal stuff on console", output);
    }

    /// <summary>
    /// The three configurations are an unclosed section header, a second server with an http scheme
    /// and an unknown connection policy; each must exit with 1 and print its message.
    /// </summary>
    [Theory]
    [InlineData("[db\nport = 5\n", "Configuration loading failed")]
    [InlineData("[nats]\nserver1 = nats://127.0.0.1:4222\nserver2 = http://127.0.0.1:4222\n", "invalid NATS server2 line")]
    [InlineData("[nats]\nconn_policy = Sometimes\n", "invalid NATS server connection policy: Sometimes")]
    public void CheckOnlyRejectsABadConfiguration(string ini, string message)
    {
        var (exitCode, output) = RunHub("-n", "-f", WriteIni(ini));
        Assert.Equal(1, exitCode);
        Assert.Contains(message, output);
    }
}
