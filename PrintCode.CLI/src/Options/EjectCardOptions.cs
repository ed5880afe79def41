/*
 * Options for the eject verb: the required printer name and simulation flag, which Run passes to
 * EjectCard.
 */
using CommandLine;

namespace PrintCode.CLI.Options;

[Verb("eject")]
internal class EjectCardOptions : BaseOptions
{
    [Option('s', "sim", Default = false, HelpText = "Simulate the printer")]
    public bool SimPrinter { get; set; }

    [Option('p', "printer", Required = true, HelpText = "The name of the printer.")]
    public string PrinterName { get; set; } = "";
}
