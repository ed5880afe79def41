/*
 * Exercises PrintCodeMaster outside encoding: GetUid writes the UID and card type to uid.dat and
 * its result code to error.dat. The tests also cover simulated feed and eject, the hex helper on
 * empty input, verbose logging at Trace level, and the rejection of an empty printer name.
 */
using Xunit;

namespace PrintCode.Tests;

public class PrintCodeMasterTests
{
    /// <summary>
    /// The type line is "0" for both Classic sizes and "1" for DESFire.
    /// </summary>
    [Theory]
    [InlineData("classic1k 04A1B2C3", "04A1B2C3", "0")]
    [InlineData("classic4k 11223344", "11223344", "0")]
    [InlineData("desfire 04A1B2C3D4E5F6", "04A1B2C3D4E5F6", "1")]
    public void GetIdWritesUidAndCardType(string card, string uid, string type)
    {
        TestCard.Place(card);
        using var master = new PrintCodeMaster();

        Assert.Equal(ErrorCode.Success, master.GetUid(TestCard.READER, 2));
        // The file may begin with a UTF-8 byte order mark, so each line is trimmed of it before
        // comparing.
        Assert.Equal(new[] { uid, type }, File.ReadAllLines(PrintCodeMaster.UID_DAT).Select(l => l.Trim('\uFEFF')));
        Assert.Equal("0", TestCard.ErrorCode());
    }

    [Fact]
    public void GetIdWithoutCardTimesOut()
    {
        // Points the card variable at a file that does not exist, so the reader reports no card.
        TestCard.Remove();
        using var master = new PrintCodeMaster();
        var watch = System.Diagnostics.Stopwatch.StartNew();

        Assert.Equal(ErrorCode.EncoderNoCard, master.GetUid(TestCard.READER, 1));
        // The wait value is 1, and at least a second must pass before GetUid gives up; the upper
        // bound allows slack.
        Assert.InRange(watch.ElapsedMilliseconds, 1000, 5000);
        Assert.Equal("11", TestCard.ErrorCode());
    }

    [Fact]
    public void GetIdOfUnknownReaderFails()
    {
        TestCard.Place("classic1k 04A1B2C3");
        using var master = new PrintCodeMaster();

        Assert.Equal(ErrorCode.EncoderNotFound, master.GetUid("Nobody", 2));
        Assert.Equal("10", TestCard.ErrorCode());
    }

    [Fact]
    public void SimulatedFeedAndEjectSucceed()
    {
        using var master = new PrintCodeMaster();
        Assert.Equal(ErrorCode.Success, master.FeedCard("X", true));
        Assert.Equal(ErrorCode.Success, master.EjectCard("X", true));
    }

    [Fact]
    public void EmptyBytesGiveAnEmptyHexString()
    {
        Assert.Equal("", Array.Empty<byte>().ToHexString());
    }

    [Fact]
    public void VerboseMessagesReachTheLogAtTheLowestLevel()
    {
        // The marker is unique, so a match cannot come from an earlier run's log.
        var marker = Guid.NewGuid().ToString("N");
        Logger.LogLevel = LogLevel.Trace;
        try
        {
            Logger.Verbose("Verbose {marker}", marker);
        }
        finally
        {
            // This restores the default level even if logging throws, so later tests are not left
            // at Trace.
            Logger.LogLevel = LogLevel.InfoLevel;
        }

        Assert.Contains(Directory.GetFiles("log"), file =>
        {
            // FileShare.ReadWrite allows reading while the logger still holds the file open for
            // writing.
            using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd().Contains(marker);
        });
    }

    [Fact]
    public void FeedWithoutPrinterNameIsInvalid()
    {
        using var master = new PrintCodeMaster();
        Assert.Equal(ErrorCode.PrinterInvalid, master.FeedCard(""));
    }
}
