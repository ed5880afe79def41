/*
 * Holds printer options and version strings decoded by Cx7000Sdk.StandardInquiry. The boolean
 * flags are true only when their byte was exactly 1, and the strings start empty and hold trimmed
 * ASCII once filled.
 */
namespace libCardPrinter.PrinterAPI.Jvc;

internal class JvcInquiryData
{
    public ContactOption MgOption { get; set; }

    public ContactOption IcContactOption { get; set; }

    public bool IcContactRWOption { get; set; }

    public bool IcAntenna { get; set; }

    public bool TurnOverUnitOption { get; set; }

    public bool BendRemedyHeatRollerOption { get; set; }

    public bool SecurityLockOption { get; set; }

    public bool Laminator { get; set; }

    public string ProductId { get; set; } = "";

    public string FirmwareVersion { get; set; } = "";

    public string LaminatorVersion { get; set; } = "";

    public string ThermalHeadInfo { get; set; } = "";

    public string ConfigVersion { get; set; } = "";

    public string TableVersion { get; set; } = "";
}
