using System.Diagnostics.CodeAnalysis;
using System.ComponentModel.DataAnnotations;
using libCardPrinter.Enums;
using System.Threading.Tasks;
using System.Threading;

namespace libCardPrinter.Printer;

/// <summary>
/// Common contract for card printer back ends. Operations report their outcome through
/// PrinterResponse rather than through exceptions, and LastResponse keeps the most recent one.
/// </summary>
public interface ICardPrinter {

    public PrinterResponse LastResponse { get; }
    public bool IsConnected {
        get;
    }
    public string DriverName {
        get;
    }
    public string PrinterName {
        get;
    }
    /// <summary>
    /// True if the library supports manipulating the printer from 32-bit programs.
    /// False if the library cannot support 32 bit programs.
    /// </summary>
    public bool SdkSupports32Bits {
        get;
    }
    /// <summary>
    /// True if the library supports manipulating the printer from 64-bit programs.
    /// False if the library cannot support 64 bit programs.
    /// </summary>
    public bool SdkSupports64Bits {
        get;
    }


    /// <summary>
    /// Attempts to connect to the printer.
    /// </summary>
    public PrinterResponse Connect();
    public PrinterResponse Disconnect();

    public PrinterStatus GetPrinterStatus();
    public string GetSdkVersion();

    /// <summary>
    /// With no argument, the card moves to the contactless encoding position.
    /// </summary>
    public PrinterResponse MoveCard(MoveDestination dest = MoveDestination.ContactlessEncoding);
    /// <summary>
    /// Overload that takes free-form source and target names. What strings are accepted depends on
    /// the implementation.
    /// </summary>
    public PrinterResponse MoveCard(string source, string target);
    /// <summary>
    /// With no argument, the card goes to the normal eject destination.
    /// </summary>
    public PrinterResponse EjectCard(EjectDestination dest = EjectDestination.Eject);

    /// <summary>
    /// The timeout is an int defaulting to 2, and its unit is set by each implementation.
    /// </summary>
    public PrinterResponse WaitPrinterReady(int timeout = 2);
    /// <summary>
    /// Async form of WaitPrinterReady. This overload has no default timeout, and the cancellation
    /// token lets the caller stop waiting early.
    /// </summary>
    public Task<PrinterResponse> WaitPrinterReadyAsync(int timeout, CancellationToken ct);
}
