/*
 * Calls PrintCodeMaster.Encode with a simulated printer against a card file placed through
 * TestCard. Each test writes code.dat first, then reads the card file's "block", "app", "key" and
 * "file" lines to see what was written. The tests cover MIFARE Classic data and trailer writes,
 * DESFire application, key and file creation, repeat encodes with the new keys, and the error
 * codes that Encode returns and records in error.dat.
 */
using Xunit;

namespace PrintCode.Tests;

/// <summary>
/// Encode as the CLI runs it with a simulated printer, against the stand-in card.
/// </summary>
public class EncodeTests
{
    private const string CLASSIC_UID = "04A1B2C3";
    private const string DESFIRE_UID = "04A1B2C3D4E5F6";
    private const string KEY_A = "A0A1A2A3A4A5";
    private const string KEY_B = "B0B1B2B3B4B5";
    private const string AMK = "00112233445566778899AABBCCDDEEFF";

    /// <summary>
    /// Covers sectors 1 and 2, blocks 0 to 2: each block's digit is repeated 30 times, followed by
    /// "0" and the sector. For example, sector 2 block 1 gives thirty "1"s then "02", and it lands
    /// in absolute block 2*4+1 = 9.
    /// </summary>
    private static readonly string ClassicData =
        "<MifareBinaryData><BlockBinaryDataList>" +
        string.Concat(from sector in new[] { 1, 2 }
            from block in new[] { 0, 1, 2 }
            select $"<BlockBinaryData><SectorID>{sector}</SectorID><BlockID>{block}</BlockID>" +
                   $"<BinaryData>{new string((char)('0' + block), 2 * 16 - 2)}0{sector}</BinaryData></BlockBinaryData>") +
        "</BlockBinaryDataList></MifareBinaryData>";

    /// <summary>
    /// File 1 receives the 100 bytes 00 to 63 hex, starting at byte offset 16.
    /// </summary>
    private static readonly string DesFireData =
        "<DesfireBinaryData><FileBinaryDataList><FileBinaryData><FileID>1</FileID><StartAddress>16</StartAddress>" +
        $"<BinaryData>{string.Concat(Enumerable.Range(0, 100).Select(i => i.ToString("X2")))}</BinaryData>" +
        "</FileBinaryData></FileBinaryDataList></DesfireBinaryData>";

    // The tests write code.dat before PrintCodeMaster, which makes the data folder, is created.
    public EncodeTests() => Directory.CreateDirectory("data");

    /// <summary>
    /// keyB defaults to empty for DESFire, which takes only the single application master key.
    /// </summary>
    private static ErrorCode Encode(string uid, string keyA, string keyB = "", bool formatPicc = false)
    {
        using var master = new PrintCodeMaster();
        // "X" with true runs the printer side simulated, as FeedCard("X", true) does in the other
        // tests.
        return master.Encode("X", TestCard.READER, keyA, keyB, 2, uid, true, formatPicc);
    }

    /// <summary>
    /// Single fails the test if the prefix line is missing or repeated. The trailing space keeps
    /// "block 1" from matching "block 11". For example, "block 9 1111...02" yields "1111...02".
    /// </summary>
    private static string Line(string card, string prefix) =>
        File.ReadAllLines(card).Single(l => l.StartsWith(prefix + " "))[(prefix.Length + 1)..];

    [Theory]
    [InlineData("classic1k")]
    [InlineData("classic4k")]
    public void ClassicCardGetsDataAndNewKeysAndTakesASecondEncode(string type)
    {
        var card = TestCard.Place($"{type} {CLASSIC_UID}");
        File.WriteAllText(PrintCodeMaster.CODE_DAT, ClassicData);

        Assert.Equal(ErrorCode.Success, Encode(CLASSIC_UID, KEY_A, KEY_B));
        Assert.Equal("111111111111111111111111111111" + "02", Line(card, "block 9"));
        // Blocks 7 and 11 are the trailers of sectors 1 and 2; each now holds key A, the access
        // bytes and key B.
        Assert.Equal(KEY_A + "F78F00C4" + KEY_B, Line(card, "block 7"));
        Assert.Equal(KEY_A + "F78F00C4" + KEY_B, Line(card, "block 11"));
        // Sector 3 is absent from code.dat, so its trailer keeps its initial contents.
        Assert.Equal("FFFFFFFFFFFFFF078069FFFFFFFFFFFF", Line(card, "block 15"));

        // The second encode has to authenticate with the keys written by the first, and it must
        // still succeed.
        Assert.Equal(ErrorCode.Success, Encode(CLASSIC_UID, KEY_A, KEY_B));
        Assert.Equal("0", TestCard.ErrorCode());
    }

    [Fact]
    public void ClassicSectorWritableOnlyWithKeyBIsWrittenWithKeyB()
    {
        // Data blocks C1C2C3 = 100 (write B), trailer 011 (keys and access bits written with B).
        var card = TestCard.Place($"classic1k {CLASSIC_UID}", "block 7 FFFFFFFFFFFF78778869FFFFFFFFFFFF",
            "block 11 FFFFFFFFFFFF78778869FFFFFFFFFFFF");
        File.WriteAllText(PrintCodeMaster.CODE_DAT, ClassicData);

        Assert.Equal(ErrorCode.Success, Encode(CLASSIC_UID, KEY_A, KEY_B));
        // Block 4 is sector 1 block 0, so it is written even though that sector accepts writes
        // only with key B.
        Assert.Equal("000000000000000000000000000000" + "01", Line(card, "block 4"));
        Assert.Equal(KEY_A + "F78F00C4" + KEY_B, Line(card, "block 7"));
    }

    [Fact]
    public void ClassicSectorGetsOnlyTheBlocksGivenInLowerCaseHex()
    {
        var card = TestCard.Place($"classic1k {CLASSIC_UID}");
        File.WriteAllText(PrintCodeMaster.CODE_DAT,
            "<MifareBinaryData><BlockBinaryDataList><BlockBinaryData><SectorID>1</SectorID><BlockID>1</BlockID>" +
            "<BinaryData>a0a1a2a3a4a5a6a7a8a9aaabacadaeaf</BinaryData></BlockBinaryData></BlockBinaryDataList></MifareBinaryData>");

        // Only sector 1 block 1 is named, and its lower-case hex must be stored as upper-case
        // bytes.
        Assert.Equal(ErrorCode.Success, Encode(CLASSIC_UID, KEY_A, KEY_B));
        Assert.Equal("A0A1A2A3A4A5A6A7A8A9AAABACADAEAF", Line(card, "block 5"));
        // The unnamed block 4 is left at zeros rather than overwritten.
        Assert.Equal(new string('0', 32), Line(card, "block 4"));
    }

    [Fact]
    public void ClassicSectorWithReadOnlyDataFailsToEncode()
    {
        // Data blocks C1C2C3 = 010: read with A or B, never written.
        TestCard.Place($"classic1k {CLASSIC_UID}", "block 7 FFFFFFFFFFFF8F078769FFFFFFFFFFFF");
        File.WriteAllText(PrintCodeMaster.CODE_DAT, ClassicData);

        Assert.Equal(ErrorCode.EncoderWriteError, Encode(CLASSIC_UID, KEY_A, KEY_B));
        Assert.Equal("12", TestCard.ErrorCode());
    }

    [Fact]
    public void DesFireCardGetsApplicationFileAndKeyAndTakesASecondEncode()
    {
        var card = TestCard.Place($"desfire {DESFIRE_UID}");
        File.WriteAllText(PrintCodeMaster.CODE_DAT, DesFireData);

        // formatPicc is set only on the first encode; the second encode reuses the application
        // that this one creates.
        Assert.Equal(ErrorCode.Success, Encode(DESFIRE_UID, AMK, formatPicc: true));
        Assert.Equal("F48EF1 0B 81", Line(card, "app"));
        Assert.Equal("F48EF1 0 aes 26 " + AMK, Line(card, "key"));
        var file = Line(card, "file").Split(' ');
        Assert.Equal(new[] { "F48EF1", "1", "00", "0000", "1184" }, file[..5]);
        // Because StartAddress is 16, the first 16 bytes (32 hex characters) stay zero, followed
        // by the data's first bytes 00 to 05.
        Assert.Equal(new string('0', 32) + "000102030405", file[5][..44]);

        Assert.Equal(ErrorCode.Success, Encode(DESFIRE_UID, AMK));
        Assert.Equal("0", TestCard.ErrorCode());
    }

    [Fact]
    public void DesFireApplicationRefusesAnotherMasterKey()
    {
        TestCard.Place($"desfire {DESFIRE_UID}");
        File.WriteAllText(PrintCodeMaster.CODE_DAT, DesFireData);
        Assert.Equal(ErrorCode.Success, Encode(DESFIRE_UID, AMK, formatPicc: true));

        // Replacing each '0' gives a different master key, which the application created with AMK
        // refuses.
        Assert.Equal(ErrorCode.EncoderWriteError, Encode(DESFIRE_UID, AMK.Replace('0', 'F')));
    }

    /// <summary>
    /// The rows in order are: empty UID, a UID differing from the card's, no code.dat, empty key A,
    /// a 5-byte key A, no block list, and 3-character hex data.
    /// </summary>
    [Theory]
    [InlineData("", KEY_A, "<MifareBinaryData><BlockBinaryDataList/></MifareBinaryData>", ErrorCode.NoUid)]
    [InlineData("04A1B2C4", KEY_A, "<MifareBinaryData><BlockBinaryDataList/></MifareBinaryData>", ErrorCode.CardMismatch)]
    [InlineData(CLASSIC_UID, KEY_A, null, ErrorCode.FileNotFound)]
    [InlineData(CLASSIC_UID, "", "<MifareBinaryData><BlockBinaryDataList/></MifareBinaryData>", ErrorCode.KeyNotFound)]
    [InlineData(CLASSIC_UID, "A0A1A2A3A4", "<MifareBinaryData><BlockBinaryDataList/></MifareBinaryData>", ErrorCode.KeyAWrongLen)]
    [InlineData(CLASSIC_UID, KEY_A, "<MifareBinaryData/>", ErrorCode.DataMalformed)]
    [InlineData(CLASSIC_UID, KEY_A, "<MifareBinaryData><BlockBinaryDataList><BlockBinaryData><SectorID>1</SectorID>" +
                                    "<BlockID>0</BlockID><BinaryData>ABC</BinaryData></BlockBinaryData></BlockBinaryDataList></MifareBinaryData>",
        ErrorCode.DataMalformed)]
    public void HarmlessMistakesEndWithTheirCode(string uid, string keyA, string data, ErrorCode expected)
    {
        TestCard.Place($"classic1k {CLASSIC_UID}");
        // The delete runs before each row, so the null-data row cannot find a code.dat left by an
        // earlier test.
        File.Delete(PrintCodeMaster.CODE_DAT);
        if (data != null)
            File.WriteAllText(PrintCodeMaster.CODE_DAT, data);

        Assert.Equal(expected, Encode(uid, keyA, KEY_B));
        // error.dat holds the decimal number of the returned ErrorCode.
        Assert.Equal(((int)expected).ToString(), TestCard.ErrorCode());
    }

    /// <summary>
    /// The rows are a missing file list and 7 hex characters, which cannot form whole bytes.
    /// </summary>
    [Theory]
    [InlineData("<DesfireBinaryData/>")]
    [InlineData("<DesfireBinaryData><FileBinaryDataList><FileBinaryData><FileID>1</FileID><StartAddress>0</StartAddress>" +
                "<BinaryData>0102030</BinaryData></FileBinaryData></FileBinaryDataList></DesfireBinaryData>")]
    public void DesFireDataThatCannotBeReadIsMalformed(string data)
    {
        TestCard.Place($"desfire {DESFIRE_UID}");
        File.WriteAllText(PrintCodeMaster.CODE_DAT, data);

        Assert.Equal(ErrorCode.DataMalformed, Encode(DESFIRE_UID, AMK));
    }
}
