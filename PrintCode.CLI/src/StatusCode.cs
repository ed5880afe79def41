/*
 * Process exit codes; PrintUsage exits with InvalidArgument when argument parsing fails.
 */
namespace PrintCode.CLI;

public enum StatusCode
{
    InvalidArgument = 65,
    MissingArgument = 66,
    ProcessError = 255
}
