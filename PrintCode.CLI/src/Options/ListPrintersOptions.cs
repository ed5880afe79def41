/*
 * Marker options for listing printers; it adds nothing beyond the inherited wait flag.
 */
using CommandLine;

namespace PrintCode.CLI.Options;

[Verb("listprinters")]
internal class ListPrintersOptions : BaseOptions
{
}
