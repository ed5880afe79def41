/*
 * Mutable holder for one module's status: its id, module type, error flag, raw status value and a
 * list of status names.
 */
using System.Collections.Generic;

namespace libCardPrinter.PrinterAPI.Idp.Data
{
    internal sealed class S70Status
    {
        public List<string> StatusNames { get; set; } = new List<string>();

        public byte ModuleId { get; set; }

        public S70ModuleType ModuleType { get; set; }

        public bool IsError { get; set; }

        public long Status { get; set; }
    }
}
