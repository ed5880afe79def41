/*
 * Wraps the Windows spooler API to read a printer's driver name, its queued job count and its
 * status by printer name. Each public method opens its own printer handle, queries it and closes
 * it in a finally block, so no handle is kept between calls. A failed open throws Win32Exception.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace libCardPrinter.Printer;
internal sealed class Win32Printer {

	[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern bool OpenPrinter(string pPrinterName, out nint phPrinter, nint pDefault);

	[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern bool GetPrinter(nint hPrinter, int dwLevel, nint pPrinter, int dwBuf, out int dwNeeded);

	[DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern bool EnumJobs(nint hPrinter, uint firstJob, uint noJobs, uint level, nint pJob, uint cbBuf, out uint pcbNeeded, out uint pcReturned);

	[DllImport("winspool.drv", SetLastError = true)]
	private static extern bool ClosePrinter(nint hPrinter);

	private static nint OpenPrinter(string printerName) {
		if (OpenPrinter(printerName, out var hPrinter, nint.Zero))
			return hPrinter;
		else
			throw new Win32Exception(Marshal.GetLastWin32Error());
	}

	/// <summary>
	/// Uses the spooler's two-call pattern. The first call, with no buffer, only reports the size
	/// needed; the second fills an unmanaged buffer that is marshalled into T and then freed. If no
	/// size is reported or the second call fails, a default T is returned instead of throwing.
	/// </summary>
	private static T GetPrinterInfo<T>(nint handle, int level) where T : new() {
		var ptrAllocated = nint.Zero;
		try {
			_ = GetPrinter(handle, level, nint.Zero, 0, out var bytesNeeded);
			if (bytesNeeded > 0) {
				ptrAllocated = Marshal.AllocHGlobal(bytesNeeded);
				if (GetPrinter(handle, level, ptrAllocated, bytesNeeded, out _)) {
					return Marshal.PtrToStructure<T>(ptrAllocated)!;
				}
			}
		} finally {
			Marshal.FreeHGlobal(ptrAllocated);
		}
		return new T();
	}

	public string DriverName { get; private set; } = "";
	public string Name { get; private set; } = "";
	public Win32Printer() { }


	public static Win32Printer? GetPrinter(string printerName) {
		var hPrinter = nint.Zero;
		try {
			hPrinter = OpenPrinter(printerName);
			// Level 2 is the PRINTER_INFO_2 layout, which carries the driver name.
			var printerInfo = GetPrinterInfo<Win32PrinterInfo2>(hPrinter, 2);
			return new Win32Printer() {
				Name = printerName,
				DriverName = printerInfo.pDriverName,
			};
		} finally {
			if (hPrinter != nint.Zero)
				_ = ClosePrinter(hPrinter);
		}
	}

	public static int GetPrintQueueCount(string printerName) {
		var hPrinter = OpenPrinter(printerName);
		try {
			// Asks for up to 256 level-1 job entries with no buffer, only to learn the bytes
			// needed. Zero bytes means the queue is empty, so nothing is allocated.
			_ = EnumJobs(hPrinter, 0, 256, 1, nint.Zero, 0, out var pcbNeeded, out var pcReturned);
			if (pcbNeeded == 0)
				return 0;

			var ptrAllocated = Marshal.AllocHGlobal((int)pcbNeeded);
			try {
				if (EnumJobs(hPrinter, 0, 256, 1, ptrAllocated, pcbNeeded, out pcbNeeded, out pcReturned))
					return (int)pcReturned;
				throw new Win32Exception(Marshal.GetLastWin32Error());
			} finally {
				Marshal.FreeHGlobal(ptrAllocated);
			}
		} finally {
			if (hPrinter != nint.Zero)
				_ = ClosePrinter(hPrinter);
		}
	}

	public static Win32PrinterStatus GetPrinterStatus(string printerName) {
		var hPrinter = OpenPrinter(printerName);
		try {
			// Level 6 holds only the status word; a failed query yields the status of a
			// default-constructed struct.
			return GetPrinterInfo<Win32PrinterInfo6>(hPrinter, 6).Status;
		} finally {
			if (hPrinter != nint.Zero)
				_ = ClosePrinter(hPrinter);
		}
	}
}
