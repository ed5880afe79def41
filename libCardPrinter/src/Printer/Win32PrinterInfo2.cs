/*
 * Managed form of the Win32 PRINTER_INFO_2 record, used for marshalling printer details between
 * native memory and .NET. Sequential layout maps the fields to native memory by position, so their
 * order and types must stay exactly as declared.
 */
using System;
using System.Runtime.InteropServices;

namespace libCardPrinter.Printer;

#pragma warning disable
#pragma warning disable CA1416

/// <summary>
/// CharSet.Auto makes each LPTStr field a UTF-16 string on Windows. pDevMode and
/// pSecurityDescriptor stay raw pointers, and nothing here reads the memory they point to.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
internal struct Win32PrinterInfo2
{
    [MarshalAs(UnmanagedType.LPTStr)] public string pServerName;
    [MarshalAs(UnmanagedType.LPTStr)] public string pPrinterName;
    [MarshalAs(UnmanagedType.LPTStr)] public string pShareName;
    [MarshalAs(UnmanagedType.LPTStr)] public string pPortName;
    [MarshalAs(UnmanagedType.LPTStr)] public string pDriverName;
    [MarshalAs(UnmanagedType.LPTStr)] public string pComment;
    [MarshalAs(UnmanagedType.LPTStr)] public string pLocation;
    public IntPtr pDevMode;
    [MarshalAs(UnmanagedType.LPTStr)] public string pSepFile;
    [MarshalAs(UnmanagedType.LPTStr)] public string pPrintProcessor;
    [MarshalAs(UnmanagedType.LPTStr)] public string pDatatype;
    [MarshalAs(UnmanagedType.LPTStr)] public string pParameters;
    public IntPtr pSecurityDescriptor;
    public UInt32 Attributes;
    public UInt32 Priority;
    public UInt32 DefaultPriority;
    public UInt32 StartTime;
    public UInt32 UntilTime;
    public UInt32 Status;
    public UInt32 cJobs;
    public UInt32 AveragePPM;
}
