/*
 * Coordinates a card printer and a smart card reader: it feeds and ejects cards, reads a card's
 * UID into ./data/uid.dat and encodes a card from the XML in ./data/code.dat. Public operations
 * return an ErrorCode and, apart from the simulate and missing-name shortcuts, record it through
 * ErrorHandler. UID reading and encoding go through ConnectEncoder, which waits for a card and
 * then calls CheckTag. CheckTag picks an encoder by the card's ATR and caches it and the UID in
 * fields. Encode sets the keys and format flag first, because CheckTag hands them to that encoder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using JetBrains.Annotations;
using libCardPrinter;
using libCardPrinter.Printer;
using libPCSC;
using PrintCode.encoder;

namespace PrintCode;

public class PrintCodeMaster : IDisposable
{
    /// <summary>
    /// This is the input XML read by ReadXml. Both paths are relative to the working directory,
    /// inside the folder the constructor creates.
    /// </summary>
    public const string CODE_DAT = "./data/code.dat";
    /// <summary>
    /// Written by GetUid: the hex UID on the first line, then a one-digit card-type code.
    /// </summary>
    public const string UID_DAT = "./data/uid.dat";

    /// <summary>
    /// Null until OpenSession creates it. It stays set after CloseSession; a later call then finds
    /// it disconnected, and OpenSession replaces it.
    /// </summary>
    [CanBeNull] private CardPrinter _printer;

    /// <summary>
    /// Filled by AddKeys and passed to whichever encoder CheckTag creates, so it must be set before
    /// ConnectEncoder runs.
    /// </summary>
    private readonly List<SCardKey> _keys = new();
    /// <summary>
    /// Reference ATRs that DetectCard matches byte for byte, one per supported card type.
    /// </summary>
    private readonly byte[] _atrDesFire = { 0x3B, 0x81, 0x80, 0x01, 0x80, 0x80 };

    private readonly byte[] _atrClassic1K =
        { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, 0x01, 0x00, 0x00, 0x00,
            0x00, 0x6A };

    private readonly byte[] _atrClassic4K =
        { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06, 0x03, 0x00, 0x02, 0x00, 0x00, 0x00,
            0x00, 0x69 };

    /// <summary>
    /// UID of the card last seen by CheckTag; Encode compares its hex form with the expected UID.
    /// </summary>
    private byte[] _cardUid;
    /// <summary>
    /// Set by each Encode call and read only when CheckTag builds a DesFireEncoder.
    /// </summary>
    private bool _formatPicc = true;
    private SmartCardEncoder _smartCardEncoder;


    /// <summary>
    /// Card type detected by the last CheckTag call; null before the first one.
    /// </summary>
    private CardType? _type;

    public PrintCodeMaster()
    {
        // Creates data relative to the working directory so that uid.dat and error.dat can be
        // written there.
        if (!Directory.Exists("data"))
            Directory.CreateDirectory("data");
    }

    private bool PrinterConnected => _printer?.IsConnected ?? false;

    /// <summary>
    /// Replaces any previous keys. A null key is skipped, so with only keyB the list holds a single
    /// entry numbered 1. Hex text becomes one byte per two characters, e.g. "0A1B" gives {0x0A,
    /// 0x1B}.
    /// </summary>
    private void AddKeys(string keyA, string keyB)
    {
        _keys.Clear();
        if (keyA != null)
        {
            _keys.Add(new SCardKey { Key = keyA.ToHexByteArray(), KeyNo = 0 });
        }

        if (keyB != null)
        {
            _keys.Add(new SCardKey { Key = keyB.ToHexByteArray(), KeyNo = 1 });
        }
    }

    /// <summary>
    /// Returns PrinterInvalid for a blank name or a failed creation, PrinterSessionError if
    /// connecting fails and PrinterOffline if the status reports an error. Only the blank-name and
    /// connect failures are written to error.dat here.
    /// </summary>
    private ErrorCode OpenSession(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            ErrorHandler.WriteError(ErrorCode.PrinterInvalid);
            return ErrorCode.PrinterInvalid;
        }

        Logger.Info("Try to connect to printer {printerName}.", printerName);
        // Only DllNotFound, NotSupported, Timeout and Win32 exceptions from creation are caught
        // and turned into PrinterInvalid; any other exception propagates to the caller.
        try
        {
            // creates a printer object that works with the supplied printer name
            _printer = PrinterManager.Create(printerName);
        }
        catch (Exception e) when (e is DllNotFoundException or NotSupportedException or TimeoutException or Win32Exception)
        {
            Logger.Error("Exception while creating CardPrinter object: {msg}", e.Message);
            return ErrorCode.PrinterInvalid;
        }

        Logger.Info("Printer SDK Version: {v}", _printer.GetSdkVersion());

        // connect to printer
        if (_printer.Connect().IsError())
        {
            Logger.Error("Printer {printerName} could not be connected.", printerName);
            ErrorHandler.WriteError(ErrorCode.PrinterSessionError);
            return ErrorCode.PrinterSessionError;
        }

        // get printer status
        var status = _printer.GetPrinterStatus();
        if (status.IsError())
        {
            Logger.Error("Printer {printerName} status is {code} {msg}.", printerName, status.DeviceStatus,
                status.Message);
            return ErrorCode.PrinterOffline;
        }

        Logger.Info("Printer {printerName} status is {code} {msg}.", printerName, status.DeviceStatus, status.Message);
        return ErrorCode.Success;
    }

    /// <summary>
    /// Does nothing when no printer exists or it is already disconnected, so Encode and Dispose can
    /// both call it safely in sequence.
    /// </summary>
    private void CloseSession()
    {
        if (!PrinterConnected)
            return;

        // disconnect from printer
        var printerResponse = _printer.Disconnect();
        if (!printerResponse)
            Logger.Error("Printer '{printerName}' could not disconnect.", _printer.PrinterName);
    }


    /// <summary>
    /// Simulation returns Success before any check and writes nothing to error.dat. An existing
    /// connection is reused; otherwise a session is opened and left open after the call.
    /// </summary>
    public ErrorCode FeedCard(string printerName, bool simulate = false)
    {
        var errorCode = ErrorCode.Success;
        if (simulate)
        {
            Logger.Info("Card successfully fed to printer.");
            return ErrorCode.Success;
        }

        if (string.IsNullOrEmpty(printerName))
        {
            Logger.Error("No printer was specified!");
            return ErrorCode.PrinterInvalid;
        }

        // Any OpenSession failure is reported as PrinterNotConnected. Because error.dat is
        // overwritten below, a more specific code OpenSession wrote there is replaced.
        if (!PrinterConnected && OpenSession(printerName) != ErrorCode.Success)
        {
            errorCode = ErrorCode.PrinterNotConnected;
        }
        else if (_printer.MoveCard())
        {
            Logger.Info("Card successfully fed to printer.");
        }
        else
        {
            Logger.Error("Card could not be fed to printer.");
            errorCode = ErrorCode.PrinterFeedError;
        }

        // Written for Success too, so error.dat always reflects this call's result.
        ErrorHandler.WriteError(errorCode);
        return errorCode;
    }

    /// <summary>
    /// Same flow as FeedCard, using the printer's EjectCard and PrinterEjectError as the failure
    /// code.
    /// </summary>
    public ErrorCode EjectCard(string printerName, bool simulate = false)
    {
        var errorCode = ErrorCode.Success;

        if (simulate)
        {
            Logger.Info("Card successfully ejected from printer.");
            return ErrorCode.Success;
        }

        if (string.IsNullOrEmpty(printerName))
        {
            Logger.Error("No printer was specified!");
            return ErrorCode.PrinterInvalid;
        }

        if (!PrinterConnected && OpenSession(printerName) != ErrorCode.Success)
        {
            errorCode = ErrorCode.PrinterNotConnected;
        }
        else if (_printer.EjectCard())
        {
            Logger.Info("Card successfully ejected from printer.");
        }
        else
        {
            Logger.Error("Card could not be ejected from printer.");
            errorCode = ErrorCode.PrinterEjectError;
        }

        ErrorHandler.WriteError(errorCode);
        return errorCode;
    }

    /// <summary>
    /// Returns EncoderNotFound for no name, EncoderNoCard when no ATR is read, and CardInvalid for
    /// an unknown type or a failed encoder construction. None of these are written to error.dat
    /// here; callers do that.
    /// </summary>
    private ErrorCode CheckTag(string encoderName)
    {
        var sFactory = new SmartCardFactory();

        // check if parameter present else return
        if (string.IsNullOrEmpty(encoderName))
        {
            Logger.Error("No encoder was specified!");
            return ErrorCode.EncoderNotFound;
        }

        var atr = sFactory.GetAtr(encoderName);
        if (atr == null)
        {
            Logger.Error("Unable to obtain ATR from reader");
            return ErrorCode.EncoderNoCard;
        }

        Logger.Info("Present card: ATR = {atr}", atr.ToHexString());

        _type = DetectCard(atr);
        // An encoder from an earlier call is disposed before it is replaced.
        _smartCardEncoder?.Dispose();

        // Classic 1K and 4K share one encoder type; the DESFire encoder also receives the format
        // flag from the last Encode call.
        switch (_type)
        {
            case CardType.MifareClassic1K:
            case CardType.MifareClassic4k:
                try
                {
                    _smartCardEncoder = new ClassicEncoder(encoderName, _keys);
                }
                catch (Exception e)
                {
                    Logger.Error("Exception while creating ClassicEncoder object: {msg}", e.Message);
                    return ErrorCode.CardInvalid;
                }

                break;
            case CardType.MifareDESFire:
                try
                {
                    _smartCardEncoder = new DesFireEncoder(encoderName, _keys, 1184, _formatPicc);
                }
                catch (Exception e)
                {
                    Logger.Error("Exception while creating DesFireEncoder object: {msg}", e.Message);
                    return ErrorCode.CardInvalid;
                }

                break;
            default:
                Logger.Error("Unsupported card-type");
                return ErrorCode.CardInvalid;
        }

        // Reached only after a successful construction, so the UID comes from the newly created
        // encoder.
        _cardUid = _smartCardEncoder.GetUID();
        Logger.Info("Present card: UID = '{uid}', Type = '{type}'", _cardUid.ToHexString(), _type.ToString());
        return ErrorCode.Success;
    }

    /// <summary>
    /// Checks the reader name, polls until a card is present or the timeout passes, then hands over
    /// to CheckTag for type detection and encoder setup.
    /// </summary>
    private ErrorCode ConnectEncoder(string encoderName, int timeOut)
    {
        if (string.IsNullOrWhiteSpace(encoderName))
        {
            Logger.Error("No reader was specified in config");
            return ErrorCode.EncoderNotFound;
        }

        var sFactory = new SmartCardFactory();
        if (!sFactory.ValidReader(encoderName))
        {
            Logger.Error("Reader '{encoderName}' is not known to the system", encoderName);
            return ErrorCode.EncoderNotFound;
        }

        #region Wait for card to be presented

        // Take timeout and multiply by 1000 for milliseconds
        var timeout = timeOut;
        var stopWatch = new Stopwatch();
        try
        {
            Logger.Info("Wait {timeout} seconds for card to detect.", timeout);
            // Converts seconds to milliseconds. For example, 5 becomes 5000, and with a 100 ms
            // sleep per pass the card is checked about 50 times. With 0, presence is checked about
            // twice before the timeout fires.
            timeout *= 1000;
            stopWatch.Start();
            while (!sFactory.CardPresent(encoderName))
            {
                if (stopWatch.ElapsedMilliseconds > timeout)
                    throw new TimeoutException();
                Thread.Sleep(100);
            }

            stopWatch.Stop();
        }
        catch (TimeoutException)
        {
            // timeout is already in milliseconds at this point, matching the message text.
            Logger.Error("No card was found on reader '{encoderName}' within {timeout} ms", encoderName, timeout);
            return ErrorCode.EncoderNoCard;
        }

        Logger.Info("Card was detected within {ms} ms", stopWatch.ElapsedMilliseconds);
        Logger.Info("ATR = {atr}", sFactory.GetAtr(encoderName).ToHexString());

        #endregion

        return CheckTag(encoderName);
    }

    /// <summary>
    /// Compares whole arrays, so an ATR that differs in any byte or in length yields Unknown.
    /// </summary>
    private CardType DetectCard(byte[] atr)
    {
        if (atr.SequenceEqual(_atrDesFire))
            return CardType.MifareDESFire;
        if (atr.SequenceEqual(_atrClassic1K))
            return CardType.MifareClassic1K;
        if (atr.SequenceEqual(_atrClassic4K))
            return CardType.MifareClassic4k;
        return CardType.Unknown;
    }

    /// <summary>
    /// Waits for a card via ConnectEncoder and, on success, writes uid.dat. The result is recorded
    /// in error.dat whether or not the call succeeded.
    /// </summary>
    public ErrorCode GetUid(string encoderName, int timeout)
    {
        var errorCode = ConnectEncoder(encoderName, timeout);

        if (errorCode == ErrorCode.Success)
        {
            var uid = _smartCardEncoder.GetUID().ToHexString();
            // Overwrites uid.dat. A Classic card with UID bytes {0x04, 0xA1} yields "04A1" on the
            // first line and "0" after it, with no trailing newline.
            using (TextWriter tw = new StreamWriter(UID_DAT, false, Encoding.UTF8))
            {
                try
                {
                    tw.WriteLine(uid);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message);
                }

                var sFactory = new SmartCardFactory();
                // Reads the ATR again instead of using _type; 0 marks Classic 1K/4K, 1 DESFire and
                // 9 any other type.
                switch (DetectCard(sFactory.GetAtr(encoderName)))
                {
                    case CardType.MifareClassic1K or CardType.MifareClassic4k:
                        tw.Write("0");
                        break;
                    case CardType.MifareDESFire:
                        tw.Write("1");
                        break;
                    default:
                        tw.Write("9");
                        break;
                }
            }
        }

        ErrorHandler.WriteError(errorCode);

        if (errorCode == ErrorCode.Success)
            Logger.Info("Get UID successful");
        else
            Logger.Error("Get UID not successful");

        return errorCode;
    }

    /// <summary>
    /// The format flag and keys are set before connecting because CheckTag passes both to the
    /// encoder it creates. The card is ejected when the encoder fails or the UID differs. The
    /// session is then closed and the final code written to error.dat, replacing what EjectCard
    /// wrote there.
    /// </summary>
    public ErrorCode Encode(string printerName, string encoderName, string keyA, string keyB, int timeout, string uid,
        bool simulatePrinter = false, bool formatPicc = true)
    {
        _formatPicc = formatPicc;
        ErrorCode errorCode;

        if (string.IsNullOrEmpty(uid))
        {
            Logger.Error("#GENR: No UID supplied");
            errorCode = ErrorCode.NoUid;
        }
        else
        {
            AddKeys(keyA, keyB);
            errorCode = ConnectEncoder(encoderName, timeout);

            if (errorCode != ErrorCode.Success)
            {
                Logger.Error("Encoder-Error: {errorCode}", errorCode);
                // With simulatePrinter set, EjectCard only logs.
                EjectCard(printerName, simulatePrinter);
            }
            else
            {
                var cardUid = _cardUid.ToHexString();
                if (string.IsNullOrEmpty(cardUid))
                {
                    Logger.Error("Could not translate UID to HEX.");
                    errorCode = ErrorCode.NoUid;
                }
                else if (cardUid.Length != uid.Length || uid != cardUid)
                {
                    // The comparison is exact and case-sensitive against uppercase hex from
                    // ToHexString, so an expected "04a1" does not match a card reading "04A1".
                    Logger.Error(
                        "Card-UID and expected UID do not match [Card-UID: {cardUid}, expc. UID: {uid}]",
                        cardUid, uid);
                    if (!simulatePrinter)
                        EjectCard(printerName);

                    errorCode = ErrorCode.CardMismatch;
                }
                else
                {
                    // ReadXml returns null both for a missing file and for any other load failure;
                    // both cases are reported as FileNotFound.
                    var document = ReadXml();

                    if (document == null)
                    {
                        // If error occurred while reading XML return corresponding error-code.
                        errorCode = ErrorCode.FileNotFound;
                    }
                    else
                    {
                        // The encoder writes the card from the loaded XML, and its ErrorCode
                        // becomes the result.
                        errorCode = _smartCardEncoder.SaltoEncode(document);
                    }
                }
            }
        }

        // Runs on every path, including closing a session that EjectCard may have opened.
        CloseSession();
        ErrorHandler.WriteError(errorCode);
        return errorCode;
    }

    private static XmlDocument ReadXml()
    {
        // With no XmlResolver set, external resources referenced by the XML are not fetched.
        var document = new XmlDocument { XmlResolver = null };

        try
        {
            document.Load(CODE_DAT);
        }
        catch (Exception e)
        {
            if (e is FileNotFoundException)
                Logger.Error("The File '{path}' could not be found.", CODE_DAT);
            else
                Logger.Error("Exception while reading XML file: {msg}", e.Message);

            return null;
        }

        return document;
    }

    /// <summary>
    /// Queries a new SmartCardFactory and touches no printer or encoder state.
    /// </summary>
    public string[] GetEncoderNames()
    {
        return new SmartCardFactory().GetReaders();
    }

    public void Dispose()
    {
        // The printer session, if one is still open, is closed as well.
        CloseSession();
        // Disposes the encoder created by the last CheckTag, if there is one.
        _smartCardEncoder?.Dispose();
    }
}
