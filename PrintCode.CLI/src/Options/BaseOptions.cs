/*
 * Carries the wait-for-keypress flag that every verb's options inherit.
 */
using CommandLine;

namespace PrintCode.CLI.Options;

internal abstract class BaseOptions
{
    [Option('w', "wait", Default = false, HelpText = "Wait for keypress at end")]
    public bool Wait { get; set; }
}
