/*
 * Translates raw values from the printer SDK into this library's types. GetModuleType turns a
 * module ID byte into a module type using only its upper nibble. GetResponse turns an SDK result
 * code into an Info or Error Response. MapDeviceStatus turns a module's 64-bit status word into
 * combined DeviceStatus flags, reading each bit according to the module type.
 * ParseModuleIdentifier splits a "TT" or "TT-SS" identifier string into two bytes. The methods
 * share no state and can be called in any order.
 */
using System;
using libCardPrinter.Printer;

namespace libCardPrinter.PrinterAPI.Idp
{
	/// <summary>
	/// Stateless static helpers; each method works only from its arguments and the SDK's static
	/// members.
	/// </summary>
	internal static class Helpers
	{
		/// <summary>
		/// Masks off the low four bits and keeps the high nibble as the type key; for example, 0x35
		/// gives key 0x30, which is returned as that S70ModuleType if the enum defines 0x30, and as
		/// Unknown otherwise. IDs that differ only in their low nibble therefore map to the same
		/// type.
		/// </summary>
		public static Data.S70ModuleType GetModuleType(byte moduleId)
		{
			int key = moduleId & 0b1111_0000;
			// Enum.IsDefined needs the boxed value's type to match the enum's underlying type, so
			// this int key only works while S70ModuleType is int-based; otherwise the call throws
			// instead of returning false.
			if (Enum.IsDefined(typeof(Data.S70ModuleType), key))
			{
				return (Data.S70ModuleType)key;
			}

			return Data.S70ModuleType.Unknown;
		}

		/// <summary>
		/// Only SM_SUCCESS gives Info, and every other code gives Error. The message is looked up
		/// for every code, including success. The status is always Unknown, so callers that need
		/// device state must get it from MapDeviceStatus.
		/// </summary>
		public static Response GetResponse(uint responseCode)
		{
			return new Response(
				responseCode == IdpS70Sdk.SM_SUCCESS ? ResponseKind.Info : ResponseKind.Error,
				IdpS70Sdk.GetErrorMessage(responseCode),
				DeviceStatus.Unknown);
		}

		/// <summary>
		/// Tests the status word one bit at a time and ORs a flag into the result for each set bit.
		/// Which flag a bit stands for depends on the module type, so the module branch is picked
		/// first. Bits not listed in a branch are ignored. Many bits map to Busy, so the result
		/// cannot show which one was set. Flags can combine: for a Stacker, code 0x10001 sets 0x1
		/// (Busy) and 0x10000 (Ready), which gives Busy | Ready.
		/// </summary>
		public static DeviceStatus MapDeviceStatus(Data.S70Status s70Status)
		{
			// The highest bit tested in any branch is 0x4000000000000000, so the sign bit of this
			// long is never checked.
			long code = s70Status.Status;
			Data.S70ModuleType moduleType = s70Status.ModuleType;

			// Starting value for the OR chain; if none of the tested bits is set, the method
			// returns Unknown unchanged.
			DeviceStatus status = DeviceStatus.Unknown;

			// Stacker reports only Busy, Ready and MediaJam.
			if (moduleType == Data.S70ModuleType.Stacker)
			{
				if ((code & 0x1L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x4L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x8L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				// The Ready bit is 0x10000 for Stacker, Flipper, Laminator and Hopper, but 0x800
				// for Printer and 0x4 for MultiHopper.
				if ((code & 0x10000L) != 0)
				{
					status |= DeviceStatus.Ready;
				}

				if ((code & 0x20000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x40000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				// The same bit maps to MediaJam here, to Busy in Flipper and Laminator, and to
				// MediaJam again in Printer, which is why bits are only read inside a module
				// branch.
				if ((code & 0x100000000L) != 0)
				{
					status |= DeviceStatus.MediaJam;
				}

				if ((code & 0x400000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x800000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x1000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				// Each matched branch except Hopper returns here, so branches never combine.
				return status;
			}
			else if (moduleType == Data.S70ModuleType.Flipper)
			{
				if ((code & 0x1L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x2L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x4L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x8L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x10L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x20L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x100L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x200L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x400L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x800L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x1000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				// This is the only Flipper bit that does not give Busy.
				if ((code & 0x10000L) != 0)
				{
					status |= DeviceStatus.Ready;
				}

				if ((code & 0x20000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x200000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x400000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x800000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x1000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x2000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x4000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x8000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x10000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x20000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x40000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x80000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x100000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x200000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x400000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x800000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x1000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x2000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x1000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				return status;
			}
			else if (moduleType == Data.S70ModuleType.Laminator)
			{
				if ((code & 0x1L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x2L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x4L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x8L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x10L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x20L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x40L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x80L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x100L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x200L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				// This is the only Laminator bit that does not give Busy.
				if ((code & 0x10000L) != 0)
				{
					status |= DeviceStatus.Ready;
				}

				if ((code & 0x20000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x40000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x100000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x200000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x400000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x800000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x1000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x2000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x4000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x8000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x10000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x20000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x40000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x80000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x100000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x200000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x400000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x800000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x1000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x2000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x8000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x10000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x20000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x1000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x2000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x4000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x10000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x20000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x40000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x80000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				return status;
			}
			else if (moduleType == Data.S70ModuleType.Printer)
			{
				if ((code & 0x1L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x2L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x4L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x8L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x10L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x20L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x40L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				// Printing is only set from this bit and only for the Printer module.
				if ((code & 0x80L) != 0)
				{
					status |= DeviceStatus.Printing;
				}

				if ((code & 0x100L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x200L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x400L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				// Printer signals Ready on this bit, not on 0x10000, which maps to Busy here.
				if ((code & 0x800L) != 0)
				{
					status |= DeviceStatus.Ready;
				}

				if ((code & 0x8000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x10000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x20000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x40000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x80000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x100000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x200000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x400000L) != 0)
				{
					status |= DeviceStatus.DoorOpen;
				}

				if ((code & 0x800000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x1000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x10000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				if ((code & 0x20000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				// Three adjacent bits, 0x100000000 to 0x400000000, all give MediaJam, so the
				// result cannot tell which one fired.
				if ((code & 0x100000000L) != 0)
				{
					status |= DeviceStatus.MediaJam;
				}

				if ((code & 0x200000000L) != 0)
				{
					status |= DeviceStatus.MediaJam;
				}

				if ((code & 0x400000000L) != 0)
				{
					status |= DeviceStatus.MediaJam;
				}

				if ((code & 0x800000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x4000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x8000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x10000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x20000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x40000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x80000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x100000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x200000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x400000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x800000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x1000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x2000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x20000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				// RibbonEmpty is only produced for the Printer module.
				if ((code & 0x40000000000000L) != 0)
				{
					status |= DeviceStatus.RibbonEmpty;
				}

				if ((code & 0x80000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x100000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x200000000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				// Temperature is only produced for the Printer module.
				if ((code & 0x400000000000000L) != 0)
				{
					status |= DeviceStatus.Temperature;
				}

				if ((code & 0x800000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				// Two neighbouring bits give InvalidParameter and InvalidCommand.
				if ((code & 0x1000000000000000L) != 0)
				{
					status |= DeviceStatus.InvalidParameter;
				}

				if ((code & 0x2000000000000000L) != 0)
				{
					status |= DeviceStatus.InvalidCommand;
				}

				// This is the highest bit tested anywhere in the method.
				if ((code & 0x4000000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				return status;
			}
			else if (moduleType == Data.S70ModuleType.MultiHopper)
			{
				if ((code & 0x1L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x2L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				// MultiHopper's Ready bit sits among Busy bits in the lowest byte.
				if ((code & 0x4L) != 0)
				{
					status |= DeviceStatus.Ready;
				}

				if ((code & 0x8L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x400L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x800L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x1000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x2000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x4000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x8000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x100000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				if ((code & 0x200000000L) != 0)
				{
					status |= DeviceStatus.InputEmpty;
				}

				if ((code & 0x800000000L) != 0)
				{
					status |= DeviceStatus.InvalidCommand;
				}

				if ((code & 0x1000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				if ((code & 0x2000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				if ((code & 0x4000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				if ((code & 0x8000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				if ((code & 0x10000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				if ((code & 0x20000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				// Six consecutive bits, 0x40000000000 to 0x800000000000, all give InputEmpty.
				if ((code & 0x40000000000L) != 0)
				{
					status |= DeviceStatus.InputEmpty;
				}

				if ((code & 0x80000000000L) != 0)
				{
					status |= DeviceStatus.InputEmpty;
				}

				if ((code & 0x100000000000L) != 0)
				{
					status |= DeviceStatus.InputEmpty;
				}

				if ((code & 0x200000000000L) != 0)
				{
					status |= DeviceStatus.InputEmpty;
				}

				if ((code & 0x400000000000L) != 0)
				{
					status |= DeviceStatus.InputEmpty;
				}

				if ((code & 0x800000000000L) != 0)
				{
					status |= DeviceStatus.InputEmpty;
				}

				if ((code & 0x1000000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				if ((code & 0x2000000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				if ((code & 0x4000000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				if ((code & 0x8000000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				if ((code & 0x10000000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				if ((code & 0x20000000000000L) != 0)
				{
					status |= DeviceStatus.HardwareProblem;
				}

				return status;
			}
			else if (moduleType == Data.S70ModuleType.Hopper)
			{
				if ((code & 0x2L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x10000L) != 0)
				{
					status |= DeviceStatus.Ready;
				}

				if ((code & 0x20000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				// InputLow and InputEmpty are adjacent bits here, so both can be set at once.
				if ((code & 0x2000000L) != 0)
				{
					status |= DeviceStatus.InputLow;
				}

				if ((code & 0x4000000L) != 0)
				{
					status |= DeviceStatus.InputEmpty;
				}

				if ((code & 0x8000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x10000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x20000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x40000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x80000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}

				if ((code & 0x200000000L) != 0)
				{
					status |= DeviceStatus.MediaJam;
				}

				if ((code & 0x1000000000000L) != 0)
				{
					status |= DeviceStatus.Busy;
				}
			}

			// Reached by the Hopper branch and by any module type not listed above, such as
			// Unknown; for the latter, no bits are read and the result is Unknown.
			return status;
		}

		/// <summary>
		/// Accepts "TT" or "TT-SS". The module type is always hex and the subtype is decimal. For
		/// example, "3A" gives (0x3A, 0), "3A-2" gives (0x3A, 2), and "3A-10" gives subtype 10, not
		/// 16. Any unparseable part or wrong part count throws InvalidOperationException with no
		/// message.
		/// </summary>
		public static (byte ModuleType, byte SubType) ParseModuleIdentifier(string identifier)
		{
			// Subtype stays 0 when the identifier has no '-' part.
			byte moduleType = 0;
			byte subType = 0;

			// A null identifier fails here with NullReferenceException rather than
			// InvalidOperationException.
			string[] splited = identifier.Split('-');
			switch (splited.Length)
			{
				case 1:
					// HexNumber allows surrounding whitespace but no "0x" prefix; values above FF
					// or an empty string (as in "" or "-2") fail to parse and throw.
					if (!byte.TryParse(splited[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.InvariantInfo, out byte parsedModuleType))
					{
						throw new InvalidOperationException();
					}
					moduleType = parsedModuleType;

					break;

				case 2:
					if (!byte.TryParse(splited[0], System.Globalization.NumberStyles.HexNumber, System.Globalization.NumberFormatInfo.InvariantInfo, out byte parsedModuleType2))
					{
						throw new InvalidOperationException();
					}
					// Parsed with the default Integer style and the current culture, so the
					// subtype is read as decimal between 0 and 255; "A" is rejected here.
					if (!byte.TryParse(splited[1], out byte parsedSubType))
					{
						throw new InvalidOperationException();
					}

					moduleType = parsedModuleType2;
					subType = parsedSubType;

					break;

				default:
					// Three or more parts, such as "3A-2-1", are rejected here.
					throw new InvalidOperationException();
			}

			return (moduleType, subType);
		}
	}
}
