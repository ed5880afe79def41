using System.Runtime.InteropServices;

namespace libCardPrinter.PrinterAPI.Magicard
{
    /// <summary>
    /// Printer family as ID_PrinterType reports it. None means the SDK did not recognise the device.
    /// </summary>
    internal enum PrinterType
    {
        None,
        Aota,
        Rio,
        Enduro,
        RioPro360
    }

    /// <summary>
    /// Target of ID_MoveCard, passed to the SDK as one byte.
    /// </summary>
    internal enum CardPosition : byte
    {
        ContactEncoder,
        ContactlessEncoder,
        MagEncoder,
        Eject,
        Reject
    }

    /// <summary>
    /// Version of the SDK as ID_SDKVersion fills it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SdkVersion
    {
        public int Major;
        public int Minor;
        public int Build;
        public int Private;
    }
}
