/*
 * Wraps one Serilog logger that writes to the console and to a file under ./log that rolls daily.
 * A process-wide LogLevel setting decides which messages pass. Verbose, Info and Warning compare
 * LogLevel before forwarding a template with up to three arguments, while Error always forwards.
 */
using JetBrains.Annotations;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace PrintCode;

public static class Logger
{
    private const string LOG_TEMPLATE = "[{Timestamp:HH:mm:ss.fff} {Level:u3}] {Message:j}{NewLine}";
    /// <summary>
    /// Built once in the static constructor and shared by every caller in the process.
    /// </summary>
    private static readonly Serilog.Core.Logger CoreLogger;

    private const string LOGFILE_NAME = "./log/printcode_log.txt";

    static Logger()
    {
        // The logger and both sinks accept every level; the real filtering is done by LogLevel in
        // the wrapper methods. Files roll daily and at 1 GiB (1073741824 bytes).
        CoreLogger = new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .WriteTo.Console(LogEventLevel.Verbose, LOG_TEMPLATE)
            .WriteTo.File(LOGFILE_NAME, LogEventLevel.Verbose, LOG_TEMPLATE, fileSizeLimitBytes: 1073741824,
                rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true)
            .CreateLogger();
    }

    /// <summary>
    /// Each wrapper reads this at call time, so a change takes effect from the next message on.
    /// </summary>
    [PublicAPI]
    public static LogLevel LogLevel { get; set; } = LogLevel.InfoLevel;

    [PublicAPI]
    [MessageTemplateFormatMethod("message")]
    public static void Verbose(string message, object o1 = null, object o2 = null, object o3 = null)
    {
        // Verbose is gated on the Trace member rather than on a member of its own name.
        if (LogLevel <= LogLevel.Trace) CoreLogger.Verbose(message, o1, o2, o3);
    }

    [PublicAPI]
    [MessageTemplateFormatMethod("message")]
    public static void Info(string message, object o1 = null, object o2 = null, object o3 = null)
    {
        if (LogLevel <= LogLevel.InfoLevel)
            CoreLogger.Information(message, o1, o2, o3);
    }

    [PublicAPI]
    [MessageTemplateFormatMethod("message")]
    public static void Warning(string message, object o1 = null, object o2 = null, object o3 = null)
    {
        if (LogLevel <= LogLevel.WarningLevel)
            CoreLogger.Warning(message, o1, o2, o3);
    }

    [PublicAPI]
    [MessageTemplateFormatMethod("message")]
    public static void Error(string message, object o1 = null, object o2 = null, object o3 = null)
    {
        // There is no LogLevel check here, so errors are written whatever level is set.
        CoreLogger.Error(message, o1, o2, o3);
    }
}
