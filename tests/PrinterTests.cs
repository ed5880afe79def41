/*
 * Exercises the printer back ends through CUPS queues registered with lpadmin and the SDK
 * libraries loaded for them. PrintCodeMaster covers feed, eject and encode. PrinterManager.Create
 * chooses a back end from the queue's driver or from an SDK name. The tests also check readiness
 * waits, Evolis state mapping, the Seaory library staying loaded across garbage collection, and
 * IDP module status and card moves.
 */
using System.Diagnostics;
using libCardPrinter;
using libCardPrinter.Printer;
using libCardPrinter.PrinterAPI.Evolis;
using libCardPrinter.PrinterAPI.Idp;
using EvolisHelpers = libCardPrinter.PrinterAPI.Evolis.Helpers;
using Xunit;

namespace PrintCode.Tests;

/// <summary>
/// The printer back ends against the queues and SDK stand-ins that stubs/setup.sh provides.
/// </summary>
public class PrinterTests
{
    [Theory]
    [InlineData("Evolis_Primacy")]
    [InlineData("Magicard_Enduro")]
    [InlineData("IDP_Smart70")]
    [InlineData("Seaory_S22")]
    public void FeedThenEjectSucceeds(string queue)
    {
        // Feed and eject use separate PrintCodeMaster instances, so eject cannot rely on state
        // kept from the feed.
        using (var master = new PrintCodeMaster())
            Assert.Equal(ErrorCode.Success, master.FeedCard(queue));
        using (var master = new PrintCodeMaster())
            Assert.Equal(ErrorCode.Success, master.EjectCard(queue));
        Assert.Equal("0", TestCard.ErrorCode());
    }

    [Fact]
    public void FeedOfANameThatIsNoQueueIsNotConnected()
    {
        using var master = new PrintCodeMaster();
        Assert.Equal(ErrorCode.PrinterNotConnected, master.FeedCard("Nobody"));
    }

    [Fact]
    public void JvcPrinterWithoutItsDllIsNotConnected()
    {
        using var master = new PrintCodeMaster();
        // CX7600 is one of the queues that listprinters reports, yet feeding through it returns
        // PrinterNotConnected.
        Assert.Equal(ErrorCode.PrinterNotConnected, master.FeedCard("CX7600"));
        Assert.Equal("9", TestCard.ErrorCode());
    }

    [Fact]
    public void EncodeOfAnotherCardEjectsItThroughThePrinter()
    {
        TestCard.Place("classic1k 04A1B2C3");
        using var master = new PrintCodeMaster();

        // The requested UID differs from the card's in its last byte; error.dat then records "21".
        Assert.Equal(ErrorCode.CardMismatch,
            master.Encode("Evolis_Primacy", TestCard.READER, "A0A1A2A3A4A5", "B0B1B2B3B4B5", 2, "04A1B2C4"));
        Assert.Equal("21", TestCard.ErrorCode());
    }

    /// <summary>
    /// With a null SDK the back end follows the queue's driver; "MAGICARD" shows that the SDK name
    /// is matched regardless of case.
    /// </summary>
    [Theory]
    [InlineData("Evolis_Primacy", null, "Evolis")]
    [InlineData("Magicard_Enduro", null, "Magicard")]
    [InlineData("IDP_Smart70", null, "IdpS70")]
    [InlineData("Seaory_S22", null, "Seaory")]
    [InlineData("Magicard_Enduro", "MAGICARD", "Magicard")]
    public void CreateChoosesTheSdk(string queue, string sdk, string type)
    {
        Assert.Equal(type, PrinterManager.Create(queue, sdk).GetType().Name);
    }

    [Fact]
    public void CreateRefusesUnknownSdkAndUnsupportedDrivers()
    {
        // An unknown SDK name is refused even for a supported queue.
        Assert.Throws<NotSupportedException>(() => PrinterManager.Create("Evolis_Primacy", "zebra"));

        // Raw queues whose descriptions name other makers; Create must refuse each one and name
        // the maker in its message.
        Lpadmin("-p Zebra_Test -E -v socket://localhost:9100 -m raw -D \"Zebra ZC300\"");
        Lpadmin("-p Nisca_Test -E -v socket://localhost:9100 -m raw -D \"Nisca PR-C201\"");
        try
        {
            Assert.Contains("Zebra", Assert.Throws<NotSupportedException>(() => PrinterManager.Create("Zebra_Test")).Message);
            Assert.Contains("Nisca", Assert.Throws<NotSupportedException>(() => PrinterManager.Create("Nisca_Test")).Message);
        }
        finally
        {
            // Removing the queues in finally lets the next run add them again.
            Lpadmin("-x Zebra_Test");
            Lpadmin("-x Nisca_Test");
        }
    }

    [Fact]
    public void IsPrinterSupportedReadsTheDriverName()
    {
        Assert.True(PrinterManager.IsPrinterSupported("Evolis_Primacy"));
        Assert.False(PrinterManager.IsPrinterSupported("Nobody"));
    }

    [Theory]
    [InlineData("Magicard_Enduro")]
    [InlineData("Evolis_Primacy")]
    public async Task WaitForPrinterReadyReturnsOnAReadyPrinter(string queue)
    {
        var printer = PrinterManager.Create(queue);
        // Both waits below run on a connected printer and must report Ready within 2000 ms.
        Assert.True(printer.Connect());
        try
        {
            Assert.Equal(DeviceStatus.Ready, printer.WaitForPrinterReady(2000, CancellationToken.None).DeviceStatus);
            Assert.Equal(DeviceStatus.Ready, (await printer.WaitForPrinterReadyAsync(2000, CancellationToken.None)).DeviceStatus);
        }
        finally
        {
            printer.Disconnect();
        }
    }

    [Fact]
    public void EvolisMinorStateMapsToItsOwnStatusAlone()
    {
        Assert.Equal(DeviceStatus.Ready, EvolisHelpers.MapMinorState(MinorState.PrinterReady));
        Assert.Equal(DeviceStatus.DoorOpen, EvolisHelpers.MapMinorState(MinorState.DefCoverOpen));
        Assert.Equal(DeviceStatus.Offline, EvolisHelpers.MapMinorState(MinorState.PrinterOffline));
        Assert.Equal(DeviceStatus.UnsupportedDevice, EvolisHelpers.MapMinorState(MinorState.PrinterUnknown));
        // DeviceStatus is a flag set; this checks that the magnetic-data error does not carry the
        // Cleaning bit.
        Assert.False(EvolisHelpers.MapMinorState(MinorState.ErrMagneticData).HasFlag(DeviceStatus.Cleaning));
    }

    [Fact]
    public async Task WaitForPrinterReadyTimesOutWhileTheSdkReportsNoReadyState()
    {
        // The Seaory back end maps a successful status call to an unknown device status.
        var printer = PrinterManager.Create("Seaory_S22");

        // The synchronous wait ends as an error carrying the cancellation message, while the
        // asynchronous wait ends with status Busy.
        var response = printer.WaitForPrinterReady(1000, CancellationToken.None);
        Assert.True(response.IsError());
        Assert.Equal("The operation was cancelled.", response.Message);
        Assert.Equal(DeviceStatus.Busy, (await printer.WaitForPrinterReadyAsync(1000, CancellationToken.None)).DeviceStatus);
    }

    [Fact]
    public void SeaorySdkStaysLoadedWhenAnotherPrinterIsCollected()
    {
        var printer = PrinterManager.Create("Seaory_S22");
        // Kept out of line so that no reference to the second printer stays in this method's
        // frame, and the collections below can finalize it.
        CreateAndDropSeaoryPrinter();
        // The first collection queues finalizers; the second reclaims whatever they released.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        GC.WaitForPendingFinalizers();

        // /proc/self/maps lists the libraries mapped into this process, so the SDK must still be
        // loaded after the other printer's finalizer has run.
        Assert.Contains("SeaorySDK.dll", File.ReadAllText("/proc/self/maps"));
        Assert.True(printer.MoveCard());
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void CreateAndDropSeaoryPrinter() => PrinterManager.Create("Seaory_S22");

    [Fact]
    public void IdpStatusNamesModulesAndTheirReadyBits()
    {
        var printer = PrinterManager.Create("IDP_Smart70");
        Assert.True(printer.Connect());
        try
        {
            var status = printer.GetPrinterStatus();
            Assert.Equal(DeviceStatus.Ready, status.DeviceStatus);
            // Each module appears as its bracketed id followed by its ready-bit names; module 30
            // has none.
            Assert.EndsWith("[10],Ready(0x10000);[30],;[40],Ready(0x800);[70],Ready(0x10000);", status.Message);
        }
        finally
        {
            printer.Disconnect();
        }
    }

    [Fact]
    public void IdpMovesBetweenModulesItHas()
    {
        var printer = PrinterManager.Create("IDP_Smart70");
        Assert.True(printer.Connect());
        try
        {
            // Moving to module 90 fails because it does not exist. A target such as "30-1-2" is
            // not a module id, and the call throws instead of returning an error.
            Assert.True(printer.MoveCard("10", "30"));
            var response = printer.MoveCard("10", "90");
            Assert.True(response.IsError());
            Assert.Equal("Module does not exist.", response.Message);
            Assert.Throws<InvalidOperationException>(() => printer.MoveCard("10", "30-1-2"));

            // Another program holds the device's preemption: the card is not moved.
            IdpS70Sdk.OpenDevice(out var other, "S70-STANDIN", 0);
            nint preemption = 0;
            IdpS70Sdk.RequestPreemption(other, ref preemption);
            try
            {
                Assert.Equal("Could not request preemption.", printer.MoveCard("10", "30").Message);
            }
            finally
            {
                // Releasing and closing in finally frees the device for the outer Disconnect and
                // for later tests.
                IdpS70Sdk.ReleasePreemption(other, preemption);
                IdpS70Sdk.CloseDevice(other);
            }
        }
        finally
        {
            printer.Disconnect();
        }
    }

    [Fact]
    public void IdpParseStatusNamesBitsAndFlagsFaults()
    {
        // The DoorOpen bit alone makes this status an error, and each set bit is named with its
        // hex value.
        var printer = IdpS70SdkConsts.ParseStatus(0x41, 0x800 | 0x400000);
        Assert.Equal(new[] { "Ready(0x800)", "DoorOpen(0x400000)" }, printer.StatusNames);
        Assert.True(printer.IsError);

        // The hopper's bits include no fault, so its status is not an error.
        var hopper = IdpS70SdkConsts.ParseStatus(0x1F, 0x10000 | 0x2000000);
        Assert.Equal(libCardPrinter.PrinterAPI.Idp.Data.S70ModuleType.Hopper, hopper.ModuleType);
        Assert.False(hopper.IsError);
    }

    private static void Lpadmin(string arguments)
    {
        // Standard error is redirected, so lpadmin's messages do not reach the test output; they
        // are never read.
        using var process = Process.Start(new ProcessStartInfo("lpadmin", arguments) { RedirectStandardError = true });
        process!.WaitForExit();
    }
}
