/*
 * Runs a printer and encoder command line that picks one verb and hands it to PrintCodeMaster.
 * Main logs the arguments with key values hidden, hooks logging of unhandled exceptions and moves
 * the working directory to the executable's folder. That move must happen first, because the
 * uid.dat deletion and both list files use relative ./data paths. The arguments are then parsed
 * against every [Verb] class in the assembly. A parse failure prints fixed usage text and exits
 * with InvalidArgument; a success reaches Run, which turns the master's result into the exit code
 * and may wait for a key.
 */
using System.Diagnostics;
using System.Drawing.Printing;
using System.Reflection;
using System.Text.RegularExpressions;
using CommandLine;
using PrintCode.CLI.Options;

namespace PrintCode.CLI;

internal static class Program
{
    /// <summary>
    /// File.Open with FileMode.Create truncates any existing file at these paths, so each listing
    /// replaces the last one.
    /// </summary>
    private const string ALL_ENCODERS_DAT = "./data/encoders.dat";
    private const string ALL_PRINTERS_DAT = "./data/printers.dat";

    private static void Main(string[] args)
    {
        LogCommandArguments(args);
        RegisterExceptionHandler();
        ChangeWorkingDir();

        // Whatever verb is chosen, a uid.dat left from an earlier run is removed before anything
        // else happens.
        if (File.Exists("./data/uid.dat"))
        {
            Logger.Info("Deleting existing UID.dat");
            File.Delete("./data/uid.dat");
        }

        // Parser.Default writes its own help and errors to the error stream. A --help or --version
        // request also counts as not parsed, so it too ends in PrintUsage and exit code 65.
        Parser parser = Parser.Default;

        parser
            .ParseArguments(args, LoadVerbs())
            .WithNotParsed(_ =>
            {
                PrintUsage();
            })
            .WithParsed(Run);
    }

    private static void LogCommandArguments(string[] args)
    {
        Logger.Info("Arguments: {args}", RedactedArguments());

        IEnumerable<string> RedactedArguments()
        {
            for (int i = 0; i < args.Length; i++)
            {
                // A key attached to its flag, as in "-aKEY" or "--keya=KEY", is replaced in place.
                yield return Regex.Replace(args[i], "^(-[ab]|--key[ab]=).+$", "$1<redacted>");

                if (args[i] is "-a" or "-b" or "--keya" or "--keyb")
                {
                    yield return "<redacted>";
                    // Skips the separate value so it is never yielded. A trailing flag with no
                    // value still yields one "<redacted>".
                    i++;
                }
            }
        }
    }

    private static void ChangeWorkingDir()
    {
        // Cannot use Environment.GetCommandLineArgs()[0] because it's mostly the dll path.
        string? path = Process.GetCurrentProcess().MainModule?.FileName;

        // This is empty when MainModule is null; the process then keeps the directory it was
        // started in, and all ./data paths resolve there.
        if (string.IsNullOrWhiteSpace(path))
        {
            Logger.Warning("Could not determine executable directory, using default working directory.");
            return;
        }

        // GetDirectoryName returns null for a root path, which is caught below.
        string? directory = Path.GetDirectoryName(path);

        if (string.IsNullOrWhiteSpace(directory))
        {
            Logger.Warning("Could not determine executable directory, using default working directory.");
            return;
        }

        Logger.Verbose("Changing working directory to: {path}", directory);

        Directory.SetCurrentDirectory(directory);
    }

    private static void RegisterExceptionHandler()
    {
        // The handler only logs, and the process still terminates after an unhandled exception.
        AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionLogger;
    }

    /// <summary>
    /// Any class in this assembly marked [Verb] becomes parseable. A new verb also needs a case in
    /// Run, otherwise it only honours --wait.
    /// </summary>
    private static Type[] LoadVerbs()
    {
        return Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => t.GetCustomAttribute<VerbAttribute>() != null)
            .ToArray();
    }

    /// <summary>
    /// The text is fixed, not generated from the option attributes, so it must be edited by hand
    /// when options change.
    /// </summary>
    private static void PrintUsage()
    {
        Console.WriteLine("Following CLI arguments are defined:");
        Console.WriteLine();
        Console.WriteLine("Operands:");
        Console.WriteLine(" - feed         : Feeds a card to the contactless encoding position of the defined printer");
        Console.WriteLine(" - eject        : Ejects a card from the defined printer");
        Console.WriteLine(" - getid        : Writes the current UID of the present card to data ./uid.dat");
        Console.WriteLine(" - encode       : Feeds  and encodes a card via the defined printer");
        Console.WriteLine(" - listprinters : Lists  all known printers to data ./printers.dat");
        Console.WriteLine(" - listencoders : Lists  all known PCSC compliant encoders to data ./encoders.dat");
        Console.WriteLine();
        Console.WriteLine("Arguments:");
        Console.WriteLine(" -s --sim       : Simulates all printer commands");
        Console.WriteLine(" -w --wait      : Wait for key press event at program end");
        Console.WriteLine(" -t --timeout   : Sets the timeout for the encoder in seconds (default 8)");
        Console.WriteLine(" -u --uid       : Sets the expected UID (encode)");
        Console.WriteLine(" -p --printer   : Sets the printer  to use (feed, eject and encode)");
        Console.WriteLine(" -e --encoder   : Sets the PCSC encoder to use (encode, getid)");
        Console.WriteLine(" -a --keya      : Sets the 'key A' (encode)");
        Console.WriteLine(" -b --keyb      : Sets the 'keyB' (encode)");
        Console.WriteLine(" --format-picc  : Format the PICC before creating the application (encode)");

        Console.WriteLine();
        Console.WriteLine("Examples:");
        Console.WriteLine(" PrintCode.CLI.exe feed -p 'Printer1'");
        Console.WriteLine(" PrintCode.CLI.exe encode --printer 'Printer2' -t 6 -e 'Encoder2' -a 'ABCDEFG' --wait");
        Console.WriteLine(" PrintCode.CLI.exe getid --encoder 'Encoder3'");

        // Exits at once with 65, so Run never executes after a parse failure.
        Environment.Exit((int)StatusCode.InvalidArgument);
    }

    private static void Run(object options)
    {
        // The master is disposed when Run returns, which is after the keypress wait.
        using var master = new PrintCodeMaster();

        switch (options)
        {
            case FeedCardOptions feedCardOptions:
                // Setting ExitCode instead of calling Exit lets the wait prompt and the master's
                // disposal still run.
                Environment.ExitCode = (int)master
                    .FeedCard(feedCardOptions.PrinterName, feedCardOptions.SimPrinter);
                break;

            case EjectCardOptions ejectCardOptions:
                Environment.ExitCode = (int)master
                    .EjectCard(ejectCardOptions.PrinterName, ejectCardOptions.SimPrinter);
                break;

            case GetIdOptions getIdOptions:
                Environment.ExitCode = (int)master
                    .GetUid(getIdOptions.EncoderName, getIdOptions.Timeout);
                break;

            case EncodeOptions encodeOptions:
                Environment.ExitCode = (int)master.Encode(
                    encodeOptions.PrinterName,
                    encodeOptions.EncoderName,
                    encodeOptions.KeyA,
                    encodeOptions.KeyB,
                    encodeOptions.Timeout,
                    encodeOptions.Uid,
                    encodeOptions.SimPrinter,
                    encodeOptions.FormatPicc);
                break;

            // The listing verbs set the exit code only when writing the file fails.
            case ListEncodersOptions:
                ListEncoders(master);
                break;

            case ListPrintersOptions:
                ListPrinters();
                break;
        }

        // The wait applies after every verb, including ones that returned an error code. It does
        // not apply after a usage exit or an unhandled exception.
        if (options is BaseOptions { Wait: true })
        {
            Console.WriteLine("Press any key to continue ...");
            Console.ReadKey();
        }
    }

    private static void ListEncoders(PrintCodeMaster master)
    {
        // This call sits outside the try, so its exceptions are not turned into OSWriteError.
        var encoders = master.GetEncoderNames();

        try
        {
            Console.WriteLine("Installed readers:");
            // If ./data does not exist, File.Open throws, the message is printed and the exit code
            // becomes OSWriteError, after the header is already shown.
            using var fileStream = File.Open(ALL_ENCODERS_DAT, FileMode.Create);
            using var writer = new StreamWriter(fileStream);

            // Each name goes both to the console and to the file, one per line; no encoders leaves
            // an empty file.
            foreach (string encoder in encoders)
            {
                Console.WriteLine($" - {encoder}");
                writer.WriteLine(encoder);
            }

            Console.WriteLine();
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            Environment.ExitCode = (int)ErrorCode.OSWriteError;
        }
    }

    private static void ListPrinters()
    {
        // This is read before the try, so only file-writing failures map to OSWriteError.
        PrinterSettings.StringCollection installedPrinters = PrinterSettings.InstalledPrinters;

        try
        {
            Console.WriteLine("Installed printers:");
            using var fileStream = File.Open(ALL_PRINTERS_DAT, FileMode.Create);
            using var writer = new StreamWriter(fileStream);

            foreach (string printer in installedPrinters)
            {
                Console.WriteLine($" - {printer}");
                writer.WriteLine(printer);
            }

            Console.WriteLine();
        }
        catch (Exception e)
        {
            Console.WriteLine(e.Message);
            Environment.ExitCode = (int)ErrorCode.OSWriteError;
        }
    }

    private static void UnhandledExceptionLogger(object sender, UnhandledExceptionEventArgs args)
    {
        // Only the message is logged, not the stack trace or inner exceptions.
        var exception = (Exception) args.ExceptionObject;
        Logger.Error(exception.Message);
    }
}
