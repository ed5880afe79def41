using System;
using System.Collections.Generic;

namespace libCardPrinter.PrinterAPI.Idp
{
    /// <summary>
    /// Provides information regarding the status of each IDP S70 module.
    /// </summary>
    public class S70Status
    {
        /// <summary>
        /// Module identification.
        /// </summary>
        public Byte ModuleId { get; set; }

        /// <summary>
        /// Module type.
        /// </summary>
        public Byte ModuleType { get; set; }

        /// <summary>
        /// It indicates that the module is in error or not.
        /// </summary>
        public Boolean IsError { get; set; }

        /// <summary>
        /// Bitmask of the module statuses.
        /// </summary>
        public Int64 Status { get; set; }
        
        /// <summary>
        /// Status names of module.
        /// </summary>
        public List<string> StatusNames { get; set; } = new List<string>();
    }
}
