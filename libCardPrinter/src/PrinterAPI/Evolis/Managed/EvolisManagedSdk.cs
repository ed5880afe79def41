/*
 * Client for a JSON-RPC service reached through a named pipe on the local machine. SendCommand and
 * GetStatus build a request, and Send serializes it, exchanges it over the pipe and deserializes
 * the reply. Send keeps the request text, the reply text and the parsed reply in properties that
 * callers read afterwards. ParseStatus tests flag bits in the first part of a status result and
 * returns one warning or error number.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Text;

namespace libCardPrinter.PrinterAPI.Evolis.Managed
{
    using Helpers = libCardPrinter.Helpers;

    internal class EvolisManagedSdk
    {
        public string LastAnswer { get; private set; } = "";
        public string LastRequest { get; private set; } = "";
        public EvolisResponse LastResponse { get; private set; } = new EvolisResponse();

        /// <summary>
        /// The "." server name targets the local machine.
        /// </summary>
        private const String SERVER_NAME = ".";
        private const String PIPE_NAME = "EspfServer00";
        
        /// <summary>
        /// Passed unchanged to the service as the command parameter.
        /// </summary>
        public const String CMD_MOVE_CARD_CONTACTLESS = "Sic";
        public const String CMD_MOVE_CARD_CHIP = "Sis";
        public const String CMD_MOVE_CARD_EJECT = "Se";
        public const String CMD_MOVE_CARD_REJECT = "Ser";

        public const String RETURN_OK = "OK";

        /// <summary>
        /// Numbers returned by ParseStatus, which tests them in ascending order, so a lower number
        /// takes precedence when several flags are set.
        /// </summary>
        public const int WARN_POWER_SUPPLY = 1;
        public const int WARN_CARD_ON_EJECT = 2;
        public const int WARN_WAIT_CARD = 3;
        public const int WARN_FEEDER_EMPTY = 4;
        public const int WARN_COOLING = 5;
        public const int WARN_HOPPER_FULL = 6;
        public const int WARN_RIBBON_ENDED = 7;
        public const int WARN_PRINTER_LOCKED = 8;
        public const int WARN_COVER_OPEN = 9;
        public const int WARN_NO_RIBBON = 10;
        public const int WARN_UNSUPPORTED_RIBBON = 11;
        public const int ERR_HEAD_TEMP = 12;
        public const int ERR_FEEDER_ERROR = 13;
        public const int ERR_RIBBON_ERROR = 14;
        public const int ERR_COVER_OPEN = 15;
        public const int ERR_MECHANICAL = 16;
        public const int ERR_REJECT_BOX_FULL = 17;
        public const int ERR_BAD_RIBBON = 18;
        public const int ERR_RIBBON_ENDED = 19;
        public const int ERR_BLANK_TRACK = 20;
        public const int ERR_MAGNETIC_DATA = 21;
        public const int ERR_READ_MAGNETIC = 22;
        public const int ERR_WRITE_MAGNETIC = 23;
        public const int ERR_FEATURE = 24;

        public string SendCommand(String device, String cmd, String timeout)
        {
            return Send(SERVER_NAME, PIPE_NAME, new EvolisCmd
            {
                Method = "CMD.SendCommand",
                Id = "CMD42",
                Parameters = new EvolisParams
                {
                    Command = cmd,
                    Device = device,
                    Timeout = timeout
                }
            });
        }

        /// <summary>
        /// Sends only the device name; the command and timeout go out as empty strings.
        /// </summary>
        public string GetStatus(String device)
        {
            return Send(SERVER_NAME, PIPE_NAME, new EvolisCmd
            {
                Method = "CMD.GetStatus",
                Id = "CMD54",
                Parameters = new EvolisParams
                {
                    Device = device
                }
            });
        }

        /// <summary>
        /// The three properties are overwritten on every call and describe only the latest
        /// exchange. If the pipe exchange throws, LastRequest already holds the new request while
        /// the other two keep the previous exchange.
        /// </summary>
        private string Send(string serverName, string pipeName, EvolisRequest request)
        {
            LastRequest = JsonSerialize(request);
            LastAnswer = SendRequestPipe(serverName, pipeName, LastRequest);
            LastResponse = JsonDeserialize<EvolisResponse>(LastAnswer);

            return LastResponse.Result;
        }

        /// <summary>
        /// Opens a new pipe connection for each request; Connect throws TimeoutException if the
        /// server is not reached within one second. Message read mode is set only after connecting
        /// because the stream needs a connection for it.
        /// </summary>
        private static string SendRequestPipe(string serverName, string pipeName, string request)
        {
            var response = string.Empty;
            using (var pipeClient = new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut))
            {
                pipeClient.Connect(1000);
                pipeClient.ReadMode = PipeTransmissionMode.Message;
                if (!pipeClient.IsConnected)
                {
                    // An unconnected pipe yields an empty reply text.
                    return response;
                }

                var outBuffer = Encoding.UTF8.GetBytes(request);
                pipeClient.Write(outBuffer, 0, outBuffer.Length);

                // Replies longer than the buffer are read in 1024-byte chunks until the message is
                // complete; the decoder keeps a multi-byte UTF-8 character split across chunks.
                var inBuffer = new byte[1024];
                var decoder = Encoding.UTF8.GetDecoder();
                var chars = new char[Encoding.UTF8.GetMaxCharCount(inBuffer.Length)];
                do
                {
                    var length = pipeClient.Read(inBuffer, 0, inBuffer.Length);
                    response += new string(chars, 0, decoder.GetChars(inBuffer, 0, length, chars, 0));
                } while (!pipeClient.IsMessageComplete);

                return response;
            }
        }

        /// <summary>
        /// Splits the result on ':' and requires exactly two parts, then converts the first part to
        /// bytes and tests flags in bytes between 8 and 14 in a fixed order. The first set flag
        /// decides: a reply with both bit 128 of byte 8 and bit 1 of byte 9 set returns
        /// WARN_POWER_SUPPLY rather than WARN_NO_RIBBON. A reply with none of the tested flags
        /// returns 0. The conversion must yield at least 15 bytes, or the indexing throws.
        /// </summary>
        public static int ParseStatus(String response)
        {
            var arr = response.Split(':');
            if (arr.Length != 2)
                throw new InvalidDataException("Cannot parse invalid response code.");

            var resp = Helpers.ConvertToBytes(arr[0].AsSpan());
            if (Helpers.IsBitSet(resp[8], 128))
                return WARN_POWER_SUPPLY;

            if (Helpers.IsBitSet(resp[8], 4))
                return WARN_CARD_ON_EJECT;

            if (Helpers.IsBitSet(resp[8], 2))
                return WARN_WAIT_CARD;

            if (Helpers.IsBitSet(resp[8], 1))
                return WARN_FEEDER_EMPTY;

            if (Helpers.IsBitSet(resp[9], 32))
                return WARN_COOLING;

            if (Helpers.IsBitSet(resp[9], ERR_MECHANICAL))
                return WARN_HOPPER_FULL;

            if (Helpers.IsBitSet(resp[9], 8))
                return WARN_RIBBON_ENDED;

            if (Helpers.IsBitSet(resp[9], 4))
                return WARN_PRINTER_LOCKED;

            if (Helpers.IsBitSet(resp[9], 2))
                return WARN_COVER_OPEN;

            if (Helpers.IsBitSet(resp[9], 1))
                return WARN_NO_RIBBON;

            if (Helpers.IsBitSet(resp[WARN_NO_RIBBON], 128))
                return WARN_UNSUPPORTED_RIBBON;

            if (Helpers.IsBitSet(resp[ERR_HEAD_TEMP], 32))
                return ERR_HEAD_TEMP;

            if (Helpers.IsBitSet(resp[ERR_HEAD_TEMP], 8))
                return ERR_FEEDER_ERROR;

            if (Helpers.IsBitSet(resp[ERR_HEAD_TEMP], 4))
                return ERR_RIBBON_ERROR;

            if (Helpers.IsBitSet(resp[ERR_HEAD_TEMP], 2))
                return ERR_COVER_OPEN;

            if (Helpers.IsBitSet(resp[ERR_HEAD_TEMP], 1))
                return ERR_MECHANICAL;

            if (Helpers.IsBitSet(resp[ERR_FEEDER_ERROR], 128))
                return ERR_REJECT_BOX_FULL;

            if (Helpers.IsBitSet(resp[ERR_FEEDER_ERROR], 64))
                return ERR_BAD_RIBBON;

            if (Helpers.IsBitSet(resp[ERR_FEEDER_ERROR], 32))
                return ERR_RIBBON_ENDED;

            if (Helpers.IsBitSet(resp[ERR_FEEDER_ERROR], 8))
                return ERR_BLANK_TRACK;

            if(Helpers.IsBitSet(resp[ERR_FEEDER_ERROR], 4))
                return ERR_MAGNETIC_DATA;

            if (Helpers.IsBitSet(resp[ERR_FEEDER_ERROR], 2))
                return ERR_READ_MAGNETIC;

            if (Helpers.IsBitSet(resp[ERR_FEEDER_ERROR], 1))
                return ERR_WRITE_MAGNETIC;

            if (Helpers.IsBitSet(resp[ERR_RIBBON_ERROR], 128))
                return ERR_FEATURE;

            return 0;
        }

        /// <summary>
        /// DataContractJsonSerializer writes UTF-8, and the StreamReader reads that text back after
        /// the position is reset to the start.
        /// </summary>
        private static string JsonSerialize(object obj)
        {
            using (var memoryStream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(obj.GetType());
                serializer.WriteObject(memoryStream, obj);
                memoryStream.Position = 0;
                using (var sr = new StreamReader(memoryStream))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Parses the reply text as UTF-8 JSON; malformed or empty text makes ReadObject throw.
        /// </summary>
        private static T JsonDeserialize<T>(string objectData)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            object obj;

            using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(objectData)))
            {
                obj = serializer.ReadObject(memoryStream);
            }
            return (T)obj;
        }
    }
}
