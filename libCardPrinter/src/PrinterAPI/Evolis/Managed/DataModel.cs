/*
 * Defines the JSON-RPC 2.0 request and reply shapes exchanged with the printer service over its
 * pipe, and each DataMember name gives the JSON key. EvolisCmd adds command parameters to the base
 * request. A reply carries its result text and an error object holding a numeric code and a
 * message.
 */
using System.Runtime.Serialization;

namespace libCardPrinter.PrinterAPI.Evolis.Managed
{
    [DataContract]
    internal class EvolisRequest
    {
        [DataMember(Name ="jsonrpc")]
        public string JsonRpc = "2.0";

        [DataMember(Name = "method")]
        public string Method = "";

        [DataMember(Name = "id")]
        public string Id = "";
    }

    [DataContract]
    internal class EvolisCmd : EvolisRequest
    {
        [DataMember(Name = "params")]
        public EvolisParams Parameters = new EvolisParams();
    }

    [DataContract]
    internal class EvolisParams
    {
        [DataMember(Name = "command")]
        public string Command = "";

        [DataMember(Name = "timeout")]
        public string Timeout = "";

        [DataMember(Name = "device")]
        public string Device = "";
    }

    /// <summary>
    /// The field initializers apply to objects built in code. DataContractJsonSerializer does not
    /// run them when reading a reply, so a key missing from the reply leaves its field null or
    /// zero.
    /// </summary>
    [DataContract]
    internal class EvolisResponse
    {
        [DataMember(Name = "jsonrpc")]
        public string JsonRpc = "2.0";

        [DataMember(Name = "result")]
        public string Result = "";

        [DataMember(Name = "error")]
        public EvolisError Error = new EvolisError();

        [DataMember(Name = "id")]
        public string Id = "";
    }

    [DataContract]
    internal class EvolisError
    {
        [DataMember(Name = "code")]
        public int Code = 0;

        [DataMember(Name = "message")]
        public string Message = "";
    }
}
