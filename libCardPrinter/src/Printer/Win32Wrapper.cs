/*
 * Managed copies of two Win32 spooler structures, laid out so the marshaller can pass them to
 * native printer calls and fill them from those calls. Field order and types must match the native
 * layouts exactly.
 */
using System;
using System.Runtime.InteropServices;

namespace libCardPrinter.Printer;

/// <summary>
/// Mirrors PRINTER_DEFAULTS. Structs default to sequential layout, so the three fields stay in
/// native order.
/// </summary>
internal struct Win32PrinterDefaults {
    public IntPtr pDatatype;
    public IntPtr pDevMode;
    public int DesiredAccess;
};
/// <summary>
/// Mirrors PRINTER_INFO_2. CharSet.Auto makes each LPTStr field marshal as UTF-16 on Windows.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet=CharSet.Auto)]
internal struct Win32PrinterInfo {
    [MarshalAs(UnmanagedType.LPTStr)] public string? pServerName;
    [MarshalAs(UnmanagedType.LPTStr)] public string pPrinterName;
    [MarshalAs(UnmanagedType.LPTStr)] public string? pShareName;
    [MarshalAs(UnmanagedType.LPTStr)] public string? pPortName;
    [MarshalAs(UnmanagedType.LPTStr)] public string pDriverName;
    [MarshalAs(UnmanagedType.LPTStr)] public string? pComment;
    [MarshalAs(UnmanagedType.LPTStr)] public string? pLocation;
    public IntPtr pDevMode;
    [MarshalAs(UnmanagedType.LPTStr)] public string? pSepFile;
    [MarshalAs(UnmanagedType.LPTStr)] public string pPrintProcessor;
    [MarshalAs(UnmanagedType.LPTStr)] public string? pDatatype;
    [MarshalAs(UnmanagedType.LPTStr)] public string? pParameters;
    public IntPtr pSecurityDescriptor;
    public uint Attributes;
    public uint Priority;
    public uint DefaultPriority;
    public uint StartTime;
    public uint UntilTime;
    public uint Status;
    public uint cJobs;
    public uint AveragePPM;
};
