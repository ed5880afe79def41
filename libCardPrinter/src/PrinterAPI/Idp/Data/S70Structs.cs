using System.Runtime.InteropServices;

namespace libCardPrinter.PrinterAPI.Idp.Data;

/// <summary>
/// SMART_PRINTER_ITEM: one printer as Smart70_GetDeviceList reports it.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct S70PrinterItem
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Id;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Device;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Description;
    public int Pid;
}

/// <summary>
/// SMART_PRINTER_LIST: only the first Count of the 32 items are filled.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct S70PrinterList
{
    public int Count;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public S70PrinterItem[] Items;
}

/// <summary>
/// One entry of SMART70_DEVCONNLIST: a module id and its connection status.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct S70DeviceStatus
{
    public byte Id;
    public byte Status;
}

/// <summary>
/// SMART70_DEVCONNLIST: the modules connected to the device, the first Count of 32 entries.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct S70DevConnList
{
    public int Count;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public S70DeviceStatus[] Devices;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct S70UsbInfo
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Port;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Link;
    public int IsBridge;
}

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct S70NetInfo
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ProtocolVersion;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Ip;
    public int Port;
    public int IsSsl;
}

/// <summary>
/// STANDARD part of SMART70_PRINTER_INFO. DeviceType is 1 for USB and 2 for network.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct S70StandardInfo
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Name;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Id;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Device;
    public int DeviceType;
    public int Pid;
    public S70UsbInfo Usb;
    public S70NetInfo Net;
}

/// <summary>
/// OPTIONS part of SMART70_PRINTER_INFO; the field names follow the SDK's.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct S70OptionInfo
{
    public int IsDual;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ic1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string ic2;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string rf1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string rf2;
}

/// <summary>
/// SMART70_PRINTER_INFO as Smart70_GetDeviceInfo fills it.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct S70PrinterInfo
{
    public S70StandardInfo Standard;
    public S70OptionInfo Options;
}
