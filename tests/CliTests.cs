/*
 * Runs the built CLI as a separate process and checks its exit code, its standard output, and the
 * files it writes under data. Run starts the executable from the test output folder and collects
 * stdout. DataFile reads what verbs such as listprinters and listencoders leave behind.
 */
using System.Diagnostics;
using Xunit;

namespace PrintCode.Tests;

/// <summary>
/// The verbs that only the CLI itself carries out, run as its users run it.
/// </summary>
public class CliTests
{
    private static (int ExitCode, string Output) Run(params string[] arguments)
    {
        // The CLI executable is expected in the same folder as the test assembly.
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PrintCode.CLI"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // ArgumentList hands over each argument exactly as given, so values such as "--keyb=..."
        // stay one argument.
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        // Standard error is read to its end and discarded; only standard output is returned.
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static string[] DataFile(string name) => File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "data", name));

    [Fact]
    public void NoVerbPrintsUsage()
    {
        var (exitCode, output) = Run();
        // With no verb, the CLI prints its usage text and exits with 65.
        Assert.Equal(65, exitCode);
        Assert.Contains("Following CLI arguments are defined:", output);
    }

    [Fact]
    public void KeysAttachedToTheirFlagsAreRedactedInTheLog()
    {
        // Covers both forms of attached key: the short flag with its value joined on, and the long
        // flag with "=".
        var output = Run("encode", "-aA0A1A2A3A4A5", "--keyb=B0B1B2B3B4B5").Output;

        Assert.Contains("\"-a<redacted>\", \"--keyb=<redacted>\"", output);
        Assert.DoesNotContain("A0A1A2A3A4A5", output);
        Assert.DoesNotContain("B0B1B2B3B4B5", output);
    }

    [Fact]
    public void ListPrintersNamesTheQueues()
    {
        var queues = new[] { "CX7600", "Evolis_Primacy", "IDP_Smart70", "Magicard_Enduro", "Seaory_S22" };

        Assert.Equal(0, Run("listprinters").ExitCode);
        // Where keeps the order of printers.dat, so the five queues must appear in this order;
        // other queues in the file are ignored.
        Assert.Equal(queues, DataFile("printers.dat").Where(queues.Contains));
    }

    [Fact]
    public void ListEncodersWritesTheReader()
    {
        Assert.Equal(0, Run("listencoders").ExitCode);
        // encoders.dat must hold exactly one line, the reader's name.
        Assert.Equal(new[] { TestCard.READER }, DataFile("encoders.dat"));
    }
}
