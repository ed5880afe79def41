using libCardPrinter.Printer;

namespace libCardPrinter.PrinterAPI.Idp
{
    /// <summary>
    /// Decodes the 64-bit module status word that Smart70_GetStatus returns.
    /// </summary>
    internal static class IdpS70SdkConsts
    {
        /// <summary>
        /// Flags that describe a working module. Any other flag that a set bit maps to marks the
        /// status as an error.
        /// </summary>
        private const DeviceStatus NO_ERROR_FLAGS =
            DeviceStatus.Ready | DeviceStatus.Busy | DeviceStatus.Printing | DeviceStatus.InputLow;

        /// <summary>
        /// Each set bit is named by the flag the module's bit layout gives it and its mask, for
        /// example "Ready(0x10000)" for a ready hopper; a bit the layout does not know is "Unknown".
        /// </summary>
        public static Data.S70Status ParseStatus(byte moduleId, long status)
        {
            var result = new Data.S70Status
            {
                ModuleId = moduleId,
                ModuleType = Helpers.GetModuleType(moduleId),
                Status = status
            };

            for (var bit = 0; bit < 64; bit++)
            {
                var mask = 1L << bit;
                if ((status & mask) == 0)
                    continue;

                var flags = Helpers.MapDeviceStatus(new Data.S70Status { ModuleType = result.ModuleType, Status = mask });
                result.StatusNames.Add($"{flags}(0x{mask:x})");
                if ((flags & ~NO_ERROR_FLAGS) != 0)
                    result.IsError = true;
            }

            return result;
        }
    }
}
