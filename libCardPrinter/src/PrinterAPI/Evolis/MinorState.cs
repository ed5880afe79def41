/*
 * Minor status codes for an Evolis device, numbered without gaps from 0x00 to 0x79, so any value
 * in that range casts straight to a member. The comment headings group the codes by subsystem.
 * Helpers.MapMinorState turns one member into a single DeviceStatus flag; the members it does not
 * list, noted below, come out as Unknown.
 */
namespace libCardPrinter.PrinterAPI.Evolis;

/// <summary>
/// Read only field containing the minor state of a device's status
/// </summary>
enum MinorState : uint
{
    //printer
    PrinterUnknown = 0x00000000,
    PrinterOffline = 0x00000001,
    /// <summary>
    /// PrinterSupervisionUninitialized, PrinterSupervisionInitializing, PrinterNotSupervised and
    /// NotFlipAct have no check in MapMinorState and map to Unknown.
    /// </summary>
    PrinterSupervisionUninitialized = 0x00000002,
    PrinterSupervisionInitializing = 0x00000003,
    PrinterStatusDisabled = 0x00000004,
    PrinterNotSupervised = 0x00000005,
    PrinterReady = 0x00000006,
    NotFlipAct = 0x00000007,

    //general
    Busy = 0x00000008,
    /// <summary>
    /// Internalerror is reported as HardwareProblem, the same as the mechanical errors.
    /// </summary>
    Internalerror = 0x00000009,

    //laminator
    InfLamiCleaningRunning = 0x0000000A,
    /// <summary>
    /// InfLamiTempNotReady, InfLamiUpdatingFirmware, InfLaminateUnknown, DefLamiHopperFull,
    /// DefLaminateEnd, DefNoLaminate, ErrLamiMechanical, ErrLamiTemperature, ErrLaminate and
    /// ErrLaminateEnd all give Unknown.
    /// </summary>
    InfLamiTempNotReady = 0x0000000B,
    InfLamiUpdatingFirmware = 0x0000000C,
    InfLaminateLow = 0x0000000D,
    InfLaminateUnknown = 0x0000000E,
    InfLaminatingRunning = 0x0000000F,
    DefLamiCoverOpen = 0x00000010,
    DefLamiHopperFull = 0x00000011,
    DefLaminateEnd = 0x00000012,
    DefLaminateUnsupported = 0x00000013,
    DefNoLaminate = 0x00000014,
    ErrLamiCoverOpen = 0x00000015,
    ErrLamiMechanical = 0x00000016,
    ErrLamiTemperature = 0x00000017,
    ErrLaminate = 0x00000018,
    ErrLaminateEnd = 0x00000019,

    //common
    CfgExtendedResolution = 0x0000001A,
    /// <summary>
    /// The Cfg entries, InfClean2NdPass, InfCleanLastOutwarranty, InfCleaningRequired and the two
    /// InfClear codes are not mapped and yield Unknown.
    /// </summary>
    CfgFlip = 0x0000001B,
    CfgMagnetic = 0x0000001C,
    InfClean2NdPass = 0x0000001D,
    InfCleanLastOutwarranty = 0x0000001E,
    InfCleaning = 0x0000001F,
    InfCleaningAdvanced = 0x00000020,
    InfCleaningRequired = 0x00000021,
    InfCleaningRunning = 0x00000022,
    InfClearLow = 0x00000023,
    InfClearUnknown = 0x00000024,
    InfEncodingRunning = 0x00000025,
    InfFeederNearEmpty = 0x00000026,
    InfPrintingRunning = 0x00000027,
    InfRetransferRunning = 0x00000028,
    InfHeating = 0x00000029,
    InfRibbonLow = 0x0000002A,
    InfSleepMode = 0x0000002B,
    InfSleepModeFull = 0x0000002C,
    InfUnknownRibbon1 = 0x0000002D,
    InfUnknownRibbon2 = 0x0000002E,
    /// <summary>
    /// InfUpdatingFirmware and every InfWrongZone code except InfWrongZoneRibbon give Unknown;
    /// InfWrongZoneRibbon gives RibbonError.
    /// </summary>
    InfUpdatingFirmware = 0x0000002F,
    InfWrongZoneAlert = 0x00000030,
    InfWrongZoneClear = 0x00000031,
    InfWrongZoneClearAlert = 0x00000032,
    InfWrongZoneClearExpired = 0x00000033,
    InfWrongZoneRibbon = 0x00000034,
    InfWrongZoneExpired = 0x00000035,
    /// <summary>
    /// DefCardOnEject, DefClearEnded and DefClearUnsupported give Unknown, although ErrCardOnEject
    /// and ErrClearEnded are mapped.
    /// </summary>
    DefCardOnEject = 0x00000036,
    DefClearEnded = 0x00000037,
    DefClearUnsupported = 0x00000038,
    DefCooling = 0x00000039,
    DefCoverOpen = 0x0000003A,
    DefFeederEmpty = 0x0000003B,
    /// <summary>
    /// DefHopperFull, DefNoClear, DefPowerSupply, DefPrinterLocked, DefRejectBoxFull and
    /// DefWaitCard have no mapping and give Unknown.
    /// </summary>
    DefHopperFull = 0x0000003C,
    DefNoClear = 0x0000003D,
    DefNoRibbon = 0x0000003E,
    DefPowerSupply = 0x0000003F,
    DefPrinterLocked = 0x00000040,
    DefReceptacleOpen = 0x00000041,
    DefRejectBoxCoverOpen = 0x00000042,
    DefRejectBoxFull = 0x00000043,
    DefRemoveRibbon = 0x00000044,
    DefRibbonEnded = 0x00000045,
    DefUnsupportedRibbon = 0x00000046,
    DefWaitCard = 0x00000047,
    ErrBadClear = 0x00000048,
    ErrBadRibbon = 0x00000049,
    ErrBlankTrack = 0x0000004A,
    ErrCardOnEject = 0x0000004B,
    ErrClearEnded = 0x0000004C,
    ErrClearError = 0x0000004D,
    ErrCoverOpen = 0x0000004E,
    ErrFeature = 0x0000004F,
    ErrFeederEmpty = 0x00000050,
    ErrFeederError = 0x00000051,
    ErrHeadTemp = 0x00000052,
    ErrHopperFull = 0x00000053,
    ErrMagneticData = 0x00000054,
    ErrMechanical = 0x00000055,
    ErrNoCardInserted = 0x00000056,
    ErrNoOption = 0x00000057,
    ErrReadMagnetic = 0x00000058,
    ErrRejectBoxFull = 0x00000059,
    ErrRejectBoxCoverOpen = 0x0000005A,
    ErrRetTemperature = 0x0000005B,
    ErrRibbonEnded = 0x0000005C,
    ErrRibbonError = 0x0000005D,
    ErrWriteMagnetic = 0x0000005E,
    /// <summary>
    /// The Avansia codes cover the same feeder, cover, ribbon and film states as the generic codes
    /// and are mapped to the same flags. AvansiaDefTempToolow, AvansiaErrServiceCall, the Avansia
    /// magnetic and IC errors, AvansiaErrManualRequired and the two AvansiaOpt codes give Unknown.
    /// </summary>
    AvansiaDefFeederEmpty = 0x0000005F,
    AvansiaErrFeederEmpty = 0x00000060,
    AvansiaDefCoverOpen = 0x00000061,
    AvansiaErrCoverOpen = 0x00000062,
    AvansiaDefTempToolow = 0x00000063,
    AvansiaDefRibbonEnded = 0x00000064,
    AvansiaErrRibbonEnded = 0x00000065,
    AvansiaDefRibbonError = 0x00000066,
    AvansiaErrRibbonError = 0x00000067,
    AvansiaDefFilmEnded = 0x00000068,
    AvansiaErrFilmEnded = 0x00000069,
    AvansiaDefFilmError = 0x0000006A,
    AvansiaErrFilmError = 0x0000006B,
    AvansiaDefRibbonFilmEnded = 0x0000006C,
    AvansiaErrRibbonFilmEnded = 0x0000006D,
    AvansiaErrCardJam = 0x0000006E,
    AvansiaErrServiceCall = 0x0000006F,
    AvansiaErrReadMagnetic = 0x00000070,
    AvansiaErrWriteMagnetic = 0x00000071,
    AvansiaErrIcError = 0x00000072,
    AvansiaInfUnknownRibbon = 0x00000073,
    AvansiaErrManualRequired = 0x00000074,
    AvansiaOptMagnetic = 0x00000075,
    AvansiaOptMagneticJis2 = 0x00000076,
    DefFeederOpen = 0x00000077,
    ErrFeederOpen = 0x00000078,
    /// <summary>
    /// InfLamiCleaning sits at the end of the range, apart from the laminator group, and maps to
    /// Busy.
    /// </summary>
    InfLamiCleaning = 0x00000079
}
