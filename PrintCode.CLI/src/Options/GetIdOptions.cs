/*
 * Options for the getid verb, which needs only an encoder name and timeout and no printer.
 */
using CommandLine;

namespace PrintCode.CLI.Options;

[Verb("getid")]
internal class GetIdOptions : BaseOptions
{
    [Option('e', "encoder", Required = true, HelpText = "The name of the encoder.")]
    public string EncoderName { get; set; } = "";

    [Option('t', "timeout", Default = 8, HelpText = "Set timeout for encoder")]
    public int Timeout { get; set; } = 8;
}
