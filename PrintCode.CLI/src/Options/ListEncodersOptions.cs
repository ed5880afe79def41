/*
 * Marker options for listing encoders; it adds nothing beyond the inherited wait flag.
 */
using CommandLine;

namespace PrintCode.CLI.Options;

[Verb("listencoders")]
internal class ListEncodersOptions : BaseOptions
{
}
