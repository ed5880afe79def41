using System;
using System.Threading;
using System.Threading.Tasks;

namespace libCardPrinter.Printer;
public static class WaitHelper {
	/// <summary>
	/// Poll interval in milliseconds, used for all three checks.
	/// </summary>
	private const int INTERVALL_TIME = 150;
	/// <summary>
	/// Waits for the printer to be ready.
	/// </summary>
	/// <param name="printer">The printer.</param>
	/// <param name="timeout">The maximum amount of time to wait.</param>
	/// <param name="ct">The cancellation token.</param>
	/// <returns>The printer status response, or an error response.</returns>
	public static Response WaitForPrinterReady(this CardPrinter printer, int timeout, CancellationToken ct) {
		// timeout is in milliseconds. The linked token fires on the timeout or on the caller's
		// token, whichever comes first.
		using var cts = new CancellationTokenSource(timeout);
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, ct);
		// The steps run in order, so the spooler status is polled only once the queue is empty. If
		// the token is already cancelled, steps 1 and 2 are skipped, and step 3 still queries the
		// SDK once.
		try {
			// 1. Wait for the print queue to be empty
			if (!linked.Token.IsCancellationRequested && !WaitForEmptyPrintQueue(printer.PrinterName, INTERVALL_TIME, linked.Token))
				return Response.Error("The device is printing.", DeviceStatus.Printing);

			// 2. Wait for the printer to be ready
			if (!linked.Token.IsCancellationRequested && !WaitForPrinterReady(printer.PrinterName, INTERVALL_TIME, linked.Token))
				return Response.Error("The device is busy.", DeviceStatus.Busy);

			// 3. Wait for the SDK to report the printer as ready
			return printer.WaitPrinterReady(INTERVALL_TIME, linked.Token);
		} catch (OperationCanceledException) {
			// Only cancellation is mapped to Busy. A Win32Exception from the spooler calls
			// propagates to the caller.
			return Response.Error("The device is busy.", DeviceStatus.Busy);
		}
	}



	/// <summary>
	/// Waits for the printer to be ready.
	/// </summary>
	/// <param name="printer">The printer.</param>
	/// <param name="timeout">The maximum amount of time to wait.</param>
	/// <param name="ct">The cancellation token.</param>
	/// <returns>The printer status response, or an error response.</returns>
	public static async Task<Response> WaitForPrinterReadyAsync(this CardPrinter printer, int timeout, CancellationToken ct) {
		using var cts = new CancellationTokenSource(timeout);
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, ct);
		// Unlike the synchronous overload, the three checks start together and run at the same
		// time. The SDK may report Ready while jobs are still queued, and all three checks must
		// finish.
		var queueTask = WaitForEmptyPrintQueueAsync(printer.PrinterName, INTERVALL_TIME, linked.Token);
		var readyTask = WaitForPrinterReadyAsync(printer.PrinterName, INTERVALL_TIME, linked.Token);
		var sdkTask = printer.WaitPrinterReadyAsync(INTERVALL_TIME, linked.Token);
		try {
			await Task.WhenAll(queueTask, readyTask, sdkTask);
			if (!queueTask.Result)
				return Response.Error("The device is printing.", DeviceStatus.Printing);
			if (!readyTask.Result)
				return Response.Error("The device is busy.", DeviceStatus.Busy);
			return sdkTask.Result;
		} catch (OperationCanceledException) {
			// Cancellation during any task's delay surfaces here. A timeout yields Busy even when
			// the queue was the check still waiting.
			return Response.Error("The device is busy.", DeviceStatus.Busy);
		}
	}

	private static async Task<bool> WaitForEmptyPrintQueueAsync(string printerName, int stepWait, CancellationToken ct) {
		while (!ct.IsCancellationRequested) {
			if (Printer.Win32Printer.GetPrintQueueCount(printerName) == 0)
				return true;
			if (!ct.IsCancellationRequested)
				await Task.Delay(stepWait, ct);
		}
		// False only means the token was cancelled before the queue emptied.
		return false;
	}

	private static bool WaitForEmptyPrintQueue(string printerName, int stepWait, CancellationToken ct) {
		while (!ct.IsCancellationRequested) {
			if (Win32Printer.GetPrintQueueCount(printerName) == 0)
				return true;
			if (!ct.IsCancellationRequested)
				Thread.Sleep(stepWait);
		}
		return false;
	}

	private static async Task<bool> WaitForPrinterReadyAsync(string printerName, int stepWait, CancellationToken ct) {
		while (!ct.IsCancellationRequested) {
			// if the status is ready, meaning the printer no longer reports any currently active (V1) or busy (V2) error
			// The status can be busy even though the printer is actually ready.
			// This is because the printer status byte isn't cleared reliably, after an operation.
			// Therefore the card printer status is used in addition to <see cref="WaitForEmptyPrintQueue"/>. 
			if (Printer.Win32Printer.GetPrinterStatus(printerName) == Win32PrinterStatus.Ready)
				return true;
			if (!ct.IsCancellationRequested)
				await Task.Delay(stepWait, ct);
		}
		return false;
	}

	private static bool WaitForPrinterReady(string printerName, int stepWait, CancellationToken ct) {
		while (!ct.IsCancellationRequested) {
			// if the status is ready, meaning the printer no longer reports any currently active (V1) or busy (V2) error
			// The status can be busy even though the printer is actually ready.
			// This is because the printer status byte isn't cleared reliably, after an operation.
			// Therefore the card printer status is used in addition to <see cref="WaitForEmptyPrintQueue"/>. 
			if (Win32Printer.GetPrinterStatus(printerName) == Win32PrinterStatus.Ready)
				return true;
			if (!ct.IsCancellationRequested)
				Thread.Sleep(stepWait);
		}
		return false;
	}
}
