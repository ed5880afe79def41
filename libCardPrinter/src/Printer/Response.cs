/*
 * Carries the outcome of a printer operation as a kind, a message and a device status. The status
 * defaults to Unknown, and instances are built only through the internal factory methods.
 */
namespace libCardPrinter.Printer {
	public class Response {
		public ResponseKind Kind { get; internal set; }
		public DeviceStatus DeviceStatus { get; internal set; }
		public string Message { get; internal set; }
		internal Response(ResponseKind kind, string message, DeviceStatus status = DeviceStatus.Unknown) { 
			Message = message;
			Kind = kind;
			DeviceStatus = status;
		}

		/// <summary>
		/// Info and Warning both count as success and only Error fails; the implicit bool
		/// conversion below relies on this.
		/// </summary>
		public bool IsSuccess() => Kind != ResponseKind.Error;
		public bool IsError() => !IsSuccess();
		public static implicit operator bool(Response r) => r.IsSuccess();

		internal static Response Info(string message, DeviceStatus status = DeviceStatus.Unknown) => new(ResponseKind.Info, message, status);
		internal static Response Warning(string message, DeviceStatus status = DeviceStatus.Unknown) => new(ResponseKind.Warning, message, status);
		internal static Response Error(string message, DeviceStatus status = DeviceStatus.Unknown) => new(ResponseKind.Error, message, status);
		/// <summary>
		/// Offline and InvalidCmd are Error responses that also set a specific device status.
		/// </summary>
		internal static Response Offline() => new(ResponseKind.Error, "The printer is offline", DeviceStatus.Offline);
		internal static Response InvalidCmd(string message) => new(ResponseKind.Error, message, DeviceStatus.InvalidCommand);
	}
}
