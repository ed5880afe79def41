/*
 * Options for the encode verb, which Run passes on to PrintCodeMaster.Encode in one call. The keys
 * and UID default to empty strings when left out, and the timeout defaults to 8 through both the
 * attribute and the initializer. Only the printer and encoder names are required.
 */
using CommandLine;

namespace PrintCode.CLI.Options;

[Verb("encode")]
internal class EncodeOptions : BaseOptions
{
    [Option('s', "sim", Default = false, HelpText = "Simulate the printer")]
    public bool SimPrinter { get; set; }

    [Option("format-picc", HelpText = "Format the PICC before creating the Application.")]
    public bool FormatPicc { get; set; }

    [Option('p', "printer", Required = true, HelpText = "The name of the printer.")]
    public string PrinterName { get; set; } = "";

    [Option('e', "encoder", Required = true, HelpText = "The name of the encoder.")]
    public string EncoderName { get; set; } = "";

    [Option('t', "timeout", Default = 8, HelpText = "Set timeout for encoder")]
    public int Timeout { get; set; } = 8;

    [Option('u', "uid", HelpText = "Set UID for encode operation")]
    public string Uid { get; set; } = "";

    /// <summary>
    /// Any value given for either key is replaced by &lt;redacted&gt; when Program logs the
    /// arguments.
    /// </summary>
    [Option('a', "keya", HelpText = "Set the A key")]
    public string KeyA { get; set; } = "";

    [Option('b', "keyb", HelpText = "Set the B key")]
    public string KeyB { get; set; } = "";
}
