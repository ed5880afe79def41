using System.Threading;
using System.Threading.Tasks;
using libCardPrinter.Enums;

namespace libCardPrinter.Printer {
	/// <summary>
	/// Base card printer class for different sdk implementations.
	/// </summary>
	public abstract class CardPrinter {
		public bool IsConnected { get; protected set; }
		public string DriverName { get; }
		public string PrinterName { get; }
		public bool SdkSupports32Bits { get; }
		public bool SdkSupports64Bits { get; }

		/// <summary>
		/// Initializes a new instance of the <see cref="CardPrinter"/> class.
		/// </summary>
		/// <param name="driverName">Name of the driver.</param>
		/// <param name="printerName">Name of the printer.</param>
		/// <param name="sdkSupports32Bits">if set to <c>true</c> the sdk supports 32bit applications.</param>
		/// <param name="sdkSupports64Bits">if set to <c>true</c> the sdk supports 64bit applications.</param>
		protected CardPrinter(string driverName, string printerName, bool sdkSupports64Bits, bool sdkSupports32Bits) {
			DriverName = driverName;
			PrinterName = printerName;
			SdkSupports64Bits = sdkSupports64Bits;
			SdkSupports32Bits = sdkSupports32Bits;
		}

		/// <summary>
		/// Establishes a communication between the application and the printer.
		/// </summary>
		/// <returns>A successful response if there is a successful connection. Otherwise an error response.</returns>
		public abstract Response Connect();

		/// <summary>
		/// Disconnects the communication between the application and the printer.
		/// </summary>
		/// <returns>Response.Info if there is a successful disconnect. Otherwise Response.Error</returns>
		public abstract Response Disconnect();

		/// <summary>
		/// Query the status of the printer and returns a response 
		/// containing the current status of the printer or an error code.
		/// </summary>
		/// <returns></returns>
		public abstract Response GetPrinterStatus();

		/// <summary>
		/// Gets the sdk version as a string.
		/// </summary>
		/// <returns>the sdk version as a string.</returns>
		public abstract string GetSdkVersion();

		/// <summary>
		/// Moves a card inside the printer.
		/// </summary>
		/// <param name="dest">The final destination of the card.</param>
		/// <returns></returns>
		public abstract Response MoveCard(MoveDestination dest = MoveDestination.ContactlessEncoding);

		/// <summary>
		/// Moves a card from the given source to the given target.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="target"></param>
		/// <returns></returns>
		public abstract Response MoveCard(string source, string target);

		/// <summary>
		/// Ejects the card.
		/// </summary>
		/// <param name="dest">The final destination of the card.</param>
		/// <returns></returns>
		public abstract Response EjectCard(EjectDestination dest = EjectDestination.Eject);

		/// <summary>
		/// Blocks an alternate thread until the printer is ready to accept new commands or cancel was requested.
		/// </summary>
		/// <param name="intervallTime">the check intervall.</param>
		/// <param name="ct">The cancellation token.</param>
		/// <returns></returns>
		internal Response WaitPrinterReady(int intervallTime, CancellationToken ct) {
			// The status is queried before the token is checked. So at least one query always
			// happens, and a ready printer is returned even after cancellation. Without
			// cancellation, this loops until the printer is Ready.
			while (true) {
				var result = GetPrinterStatus();
				if (result.DeviceStatus == DeviceStatus.Ready)
					return result;
				if (ct.IsCancellationRequested)
					return Response.Error("The operation was cancelled.");
				// Sleep is not interrupted by the token, so cancellation can be noticed up to
				// intervallTime milliseconds late.
				Thread.Sleep(intervallTime);
			}
		}

		/// <summary>
		/// Waits for a printer to be ready or cancel was requested.
		/// </summary>
		/// <param name="intervallTime">The interval time between each check in milliseconds.</param>
		/// <param name="ct">The cancellation token.</param>
		/// <returns>The last status response, or an error response if cancelled.</returns>
		internal async Task<Response> WaitPrinterReadyAsync(int intervallTime, CancellationToken ct) {
			// Follows the same rules as WaitPrinterReady, but the delay does not block a thread.
			while (true) {
				var result = GetPrinterStatus();
				if (result.DeviceStatus == DeviceStatus.Ready)
					return result;
				if (ct.IsCancellationRequested)
					return Response.Error("The operation was cancelled.");
				// Cancellation during the delay throws OperationCanceledException instead of
				// returning the error response. WaitHelper catches it.
				await Task.Delay(intervallTime, ct);
			}
		}
	}
}
