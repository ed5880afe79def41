using System;
using System.Collections.Generic;
using System.Linq;
using libCardPrinter.PrinterAPI.Evolis;
using libCardPrinter.PrinterAPI.Idp;
using libCardPrinter.PrinterAPI.Jvc;
using libCardPrinter.PrinterAPI.Magicard;
using libCardPrinter.PrinterAPI.Seaory;

namespace libCardPrinter;

public static class PrinterManager {
	/// <summary>
	/// Only IsPrinterModelSupported matches driver names against these prefixes. Create picks the
	/// SDK from the separate prefixes in GetPrinterSdk, so a new model needs an entry in both
	/// lists.
	/// </summary>
	public static IEnumerable<string> SupportedPrinterClasses {
		get {
			return new List<string>() {
				"CX 7000",
				"CX 7600",
				"CX 7650",
				"Kanematsu",
				"Swiftpro",
				"K30", "K60", "K65",
				"CX-D80", "CX-D80H",
				"XID8100", "XID8300", "XID8600",
				"Pridento",
				"Magicard",
				"PriceCardPro",
				"Seaory",
				"Evolis",
			};
		}
	}
	public static IEnumerable<string> GetSupportedSdks => ["Magicard", "JVC", "IDP", "Evolis", "Seaory"];

	/// <summary>
	/// Gets if the printer is manufactured by JVC.
	/// </summary>
	public static bool IsCx7X00Printer(Printer.CardPrinter printer) => printer.GetType() == typeof(Cx7000);

	/// <summary>
	/// Gets whether the printer is supported or not.
	/// </summary>
	/// <param name="printerName">The printer name.</param>
	/// <returns>True if the printer is supported, otherwise false.</returns>
	public static bool IsPrinterSupported(string printerName) {
		// Any failure counts as unsupported, including a printer that cannot be opened.
		try {
			var printer = Printer.Win32Printer.GetPrinter(printerName);
			return printer?.DriverName is not null && IsPrinterModelSupported(printer.DriverName);
		} catch {
			return false;
		}
	}

	/// <summary>
	/// Gets whether the printer driver is supported or not.
	/// </summary>
	/// <param name="printerModelName">The printer driver name.</param>
	/// <returns>True if the printer driver is supported, otherwise false.</returns>
	public static bool IsPrinterModelSupported(string printerModelName) => SupportedPrinterClasses.Any(printerModelName.StartsWith);


	/// <summary>
	/// Creates a <see cref="Printer.CardPrinter"/> instance for the given printer name.
	/// </summary>
	/// <param name="printerName">The name of the printer.</param>
	/// <param name="sdkName">The name of the SDK to use. Can be left blank for autodetection; supported values: magicard, jvc, idp, evolis, seaory (case insensitive)</param>
	/// <param name="additionalId">If an overhead printer is used, this value must contain the printer name of that JVC printer.</param>
	/// <returns>A <see cref="Printer.CardPrinter"/> instance for the given printer name.</returns>
	public static Printer.CardPrinter Create(string printerName, string? sdkName = null, string? additionalId = null) {
		// Throws Win32Exception when the printer cannot be opened.
		var printer = Printer.Win32Printer.GetPrinter(printerName);
		if (printer.DriverName is null)
			throw new InvalidOperationException($"The printer '{printerName}' could not be found.");
		var driverName = printer.DriverName;
		var sdk = GetPrinterSdk(driverName, sdkName);
		// When no additional id is given, Cx7000 and IdpS70 receive an empty string rather than
		// null.
		additionalId ??= "";
		// Zebra is detected by its driver prefix but has no controller, so it still ends in an
		// exception here.
		return sdk switch {
			Enums.PrinterSdk.Jvc => new Cx7000(printerName, driverName, additionalId),
			Enums.PrinterSdk.Seaory => new Seaory(printerName, driverName),
			Enums.PrinterSdk.Magicard => new Magicard(printerName, driverName),
			Enums.PrinterSdk.Evolis => new Evolis(printerName, driverName),
			Enums.PrinterSdk.Idp => new IdpS70(printerName, driverName, additionalId),
			Enums.PrinterSdk.Zebra => throw new NotSupportedException("The Zebra SDK is not supported."),
			_ => throw new NotSupportedException($"Driver '{driverName}' is not supported!"),
		};
	}

	private static Enums.PrinterSdk GetPrinterSdk(string driverName, string? sdkName) {
		// An explicit SDK name overrides detection from the driver name and is matched
		// case-insensitively. An unknown name throws even if the driver would be recognised.
		if (!string.IsNullOrEmpty(sdkName)) {
			return sdkName.ToLower() switch {
				"magicard" => Enums.PrinterSdk.Magicard,
				"jvc" => Enums.PrinterSdk.Jvc,
				"idp" => Enums.PrinterSdk.Idp,
				"evolis" => Enums.PrinterSdk.Evolis,
				"seaory" => Enums.PrinterSdk.Seaory,
				_ => throw new NotSupportedException($"The SDK '{sdkName}' is not supported."),
			};
		}

		if (driverName is not null) {
			// Arms are tried from top to bottom, and the first matching prefix wins.
			return driverName switch {
				_ when driverName.StartsWith("CX-D80") => Enums.PrinterSdk.Jvc,
				_ when driverName.StartsWith("CX 7") => Enums.PrinterSdk.Jvc,
				_ when driverName.StartsWith("XID 8") => Enums.PrinterSdk.Jvc,
				_ when driverName.StartsWith("K30") => Enums.PrinterSdk.Jvc,
				_ when driverName.StartsWith("K60") => Enums.PrinterSdk.Jvc,
				_ when driverName.StartsWith("K65") => Enums.PrinterSdk.Jvc,
				_ when driverName.StartsWith("SR-CP") => Enums.PrinterSdk.Jvc,
				_ when driverName.StartsWith("Magicard") => Enums.PrinterSdk.Magicard,
				_ when driverName.StartsWith("PriceCardPro") => Enums.PrinterSdk.Magicard,
				_ when driverName.StartsWith("Evolis") => Enums.PrinterSdk.Evolis,
				_ when driverName.StartsWith("Seaory") => Enums.PrinterSdk.Seaory,
				_ when driverName.StartsWith("Zebra") => Enums.PrinterSdk.Zebra,
				// Note: The IDP SMART-50 is not supported.
				_ when driverName.StartsWith("IDP SMART-70 Card Printer") => Enums.PrinterSdk.Idp,
				// Not supported: "Nisca PR-C201", "Hitachi HDP5000", "Datacard SP35 Plus", "Datacard SP35-1", "Datacard CP60", "SD260 (HDP)"
				_ => throw new NotSupportedException($"Driver '{driverName}' is not supported!"),
			};
		}
		throw new NotSupportedException($"Driver '{driverName}' is not supported!");
	}
}
