/*
 * Carries the outcome of a printer operation as a code, a message and a level. Static factories
 * build each level, and implicit conversions let callers print a response or test it in a
 * condition. Only the Error level counts as failure; Warning and Info both count as success.
 * PrinterStatus adds a dictionary of named values to the same triple, and its factories return
 * PrinterStatus while mapping Success to the Info level, as the base does.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace libCardPrinter.Printer
{
    public class PrinterResponse
    {
        /// <summary>
        /// Protected, so outside this hierarchy instances come only from the static factories below
        /// or from PrinterStatus.
        /// </summary>
        protected PrinterResponse(String code, String message, ResponseLevel level)
        {
            Code = code;
            Message = message;
            Level = level;
        }

        public String Code { get; set; }
        public String Message { get; set; }
        public ResponseLevel Level { get; set; }

        /// <summary>
        /// A Warning response is still a success here, so only the Error level makes this false.
        /// </summary>
        public Boolean IsSuccess()
        {
            return Level != ResponseLevel.Error;
        }

        public Boolean IsError()
        {
            return Level == ResponseLevel.Error;
        }

        /// <summary>
        /// With no code only the message is shown; with code "E1" and message "Jam" the text is "E1
        /// - Jam".
        /// </summary>
        public override string ToString()
        {
            if (String.IsNullOrEmpty(Code))
            {
                return Message;
            }
            return Code + " - " + Message;
        }

        public static implicit operator String(PrinterResponse response)
        {
            return response.ToString();
        }

        /// <summary>
        /// Lets a response stand directly in a condition such as if (printer.Connect()), with
        /// warnings passing as true.
        /// </summary>
        public static implicit operator Boolean(PrinterResponse response)
        {
            return response.IsSuccess();
        }

        /// <summary>
        /// Placeholder with "?" as both code and message; it counts as an error and prints as "? -
        /// ?".
        /// </summary>
        public static PrinterResponse Unknown()
        {
            return new PrinterResponse("?", "?", ResponseLevel.Error);
        }

        public static PrinterResponse Error(String code, String message)
        {
            return new PrinterResponse(code, message, ResponseLevel.Error);
        }

        public static PrinterResponse Warning(String code, String message)
        {
            return new PrinterResponse(code, message, ResponseLevel.Warning);
        }

        public static PrinterResponse Success(String code, String message)
        {
            return new PrinterResponse(code, message, ResponseLevel.Info);
        }
    }
    
    public class PrinterStatus : PrinterResponse
    {
        /// <summary>
        /// Starts with an empty Values dictionary, so HasValues is false until entries are added.
        /// </summary>
        public PrinterStatus(string code, string message, ResponseLevel level) : base(code, message, level)
        {
            Values = new Dictionary<string, object>();
        }

        public PrinterStatus(string code, string message, ResponseLevel level, Dictionary<string, object> values) : base(code, message, level)
        {
            Values = values;
        }

        public Dictionary<string, object> Values { get; set; }

        public bool HasValues()
        {
            return Values.Any();
        }

        /// <summary>
        /// These factories hide the base ones of the same names and return PrinterStatus; the
        /// overloads without values pass a new empty dictionary rather than null.
        /// </summary>
        public static PrinterStatus Error(string code, string message, Dictionary<string, object> values)
        {
            return new PrinterStatus(code, message, ResponseLevel.Error, values);
        }

        public static PrinterStatus Error(string code, string message)
        {
            return new PrinterStatus(code, message, ResponseLevel.Error, new Dictionary<string, object>());
        }

        public static PrinterStatus Warning(string code, string message, Dictionary<string, object> values)
        {
            return new PrinterStatus(code, message, ResponseLevel.Warning, values);
        }

        public static PrinterStatus Warning(string code, string message)
        {
            return new PrinterStatus(code, message, ResponseLevel.Warning, new Dictionary<string, object>());
        }

        public static PrinterStatus Success(string code, string message, Dictionary<string, object> values)
        {
            return new PrinterStatus(code, message, ResponseLevel.Info, values);
        }

        public static PrinterStatus Success(string code, string message)
        {
            return new PrinterStatus(code, message, ResponseLevel.Info, new Dictionary<string, object>());
        }
    }

}
