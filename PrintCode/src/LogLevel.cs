/*
 * Log severities, ordered Trace through ErrorLevel by their implicit values.
 */
namespace PrintCode
{
    public enum LogLevel
    {
        Trace,
        InfoLevel,
        WarningLevel,
        ErrorLevel
    }
}
