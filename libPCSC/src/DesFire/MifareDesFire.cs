using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace libPCSC.DesFire
{
    /// <summary>
    /// MIFARE DESFire EV1 native commands wrapped in ISO 7816 APDUs (90 INS 00 00 Lc data 00). After
    /// each command LastResponse.ErrorNo is the card's status byte (0 for OK).
    /// </summary>
    public class MifareDesFire : SmartCard
    {
        private const byte STATUS_OK = 0x00;
        private const byte STATUS_MORE = 0xAF;
        private const byte STATUS_INTEGRITY_ERROR = 0x1E;

        /// <summary>
        /// Bytes after the command byte in one frame, so that a frame stays within the card's
        /// 60-byte buffer; longer data goes on in frames that begin with 0xAF.
        /// </summary>
        private const int FRAME_SIZE = 59;

        /// <summary>
        /// Set by an AES authentication: while it is, every plain command and answer runs through
        /// the CMAC that chains the IV. Null outside such a session.
        /// </summary>
        private byte[] _sessionKey;
        private byte[] _iv;

        public MifareDesFire(string readerName) : base(readerName)
        {
        }

        /// <summary>
        /// TripleDes uses the legacy authentication (0x0A), Aes the AES one (0xAA). The key version
        /// is kept by the card beside the key and takes no part in the exchange. Throws
        /// ArgumentException for a key that is not 16 bytes.
        /// </summary>
        public bool Authenticate(byte[] key, byte keyNo, byte keyVersion, KeyType keyType)
        {
            if (key == null || key.Length != 16)
                throw new ArgumentException("A DESFire key has 16 bytes.", nameof(key));

            _sessionKey = null;
            return keyType == KeyType.Aes ? AuthenticateAes(key, keyNo) : AuthenticateLegacy(key, keyNo);
        }

        public bool FormatPicc()
        {
            return Command(0xFC, Array.Empty<byte>()) != null;
        }

        public uint[] GetApplicationIDs()
        {
            var data = Command(0x6A, Array.Empty<byte>());
            if (data == null)
                return Array.Empty<uint>();

            var ids = new uint[data.Length / 3];
            for (var i = 0; i < ids.Length; i++)
                ids[i] = (uint)(data[i * 3] | (data[i * 3 + 1] << 8) | (data[i * 3 + 2] << 16));
            return ids;
        }

        /// <summary>
        /// settings is the application master key settings byte, settings2 the number of keys,
        /// with 0x80 for AES keys.
        /// </summary>
        public bool CreateApplication(uint aid, byte settings, byte settings2)
        {
            return Command(0xCA, Concat(Aid(aid), new[] { settings, settings2 })) != null;
        }

        /// <summary>
        /// Selecting an application ends any authentication, on the card as here.
        /// </summary>
        public bool SelectApplication(uint aid)
        {
            _sessionKey = null;
            return Command(0x5A, Aid(aid)) != null;
        }

        public byte[] GetFileIDs()
        {
            return Command(0x6F, Array.Empty<byte>()) ?? Array.Empty<byte>();
        }

        public bool CreateStdDataFile(DataFile file)
        {
            var rights = file.AccessRights.Value;
            var parameters = Concat(new[] { file.FileId, (byte)file.Communication, (byte)rights, (byte)(rights >> 8) },
                ThreeBytes(file.FileSize));
            return Command(0xCD, parameters) != null;
        }

        public bool WriteData(byte fileId, int offset, int length, byte[] data)
        {
            var parameters = Concat(new[] { fileId }, ThreeBytes(offset), ThreeBytes(length), data.Take(length).ToArray());
            return Command(0x3D, parameters) != null;
        }

        /// <summary>
        /// Changes the AES key that the session was authenticated with: the cryptogram is the new
        /// key, its version and the CRC32 of command, key number, key and version, enciphered with
        /// the session key from the current IV. The card ends the session afterwards. oldKey is only
        /// needed for another key than the authenticated one, which this library does not change.
        /// </summary>
        public bool ChangeKey(byte keyNo, byte[] newKey, byte keyVersion, KeyType keyType, byte[] oldKey)
        {
            if (oldKey != null || keyType != KeyType.Aes)
                throw new NotSupportedException("Only the authenticated AES key can be changed.");
            if (_sessionKey == null)
                return false;

            var crcInput = Concat(new byte[] { 0xC4, keyNo }, newKey, new[] { keyVersion });
            var plain = new byte[32];
            Array.Copy(newKey, plain, 16);
            plain[16] = keyVersion;
            BitConverter.GetBytes(DesFireCrypto.Crc32(crcInput)).CopyTo(plain, 17);
            var cryptogram = DesFireCrypto.AesEncrypt(_sessionKey, _iv, plain);

            _sessionKey = null;
            return Exchange(0xC4, Concat(new[] { keyNo }, cryptogram), out var status) != null && status == STATUS_OK;
        }

        private bool AuthenticateLegacy(byte[] key, byte keyNo)
        {
            var ekRndB = Exchange(0x0A, new[] { keyNo }, out var status);
            if (ekRndB == null || status != STATUS_MORE || ekRndB.Length != 8)
                return false;

            // The legacy protocol only deciphers on this side: the token is RndA and the rotated
            // RndB chained in send mode, each block XORed with the previous result and deciphered.
            var rndB = DesFireCrypto.TripleDesBlock(key, ekRndB, false);
            var rndA = RandomNumberGenerator.GetBytes(8);
            var rotatedB = DesFireCrypto.RotateLeft(rndB);
            var t0 = DesFireCrypto.TripleDesBlock(key, rndA, false);
            var t1 = DesFireCrypto.TripleDesBlock(key, Xor(rotatedB, t0), false);

            var answer = Exchange(STATUS_MORE, Concat(t0, t1), out status);
            if (answer == null || status != STATUS_OK || answer.Length != 8)
                return false;

            return DesFireCrypto.TripleDesBlock(key, answer, false).SequenceEqual(DesFireCrypto.RotateLeft(rndA));
        }

        private bool AuthenticateAes(byte[] key, byte keyNo)
        {
            var ekRndB = Exchange(0xAA, new[] { keyNo }, out var status);
            if (ekRndB == null || status != STATUS_MORE || ekRndB.Length != 16)
                return false;

            var rndB = DesFireCrypto.AesDecrypt(key, new byte[16], ekRndB);
            var rndA = RandomNumberGenerator.GetBytes(16);
            var token = DesFireCrypto.AesEncrypt(key, ekRndB, Concat(rndA, DesFireCrypto.RotateLeft(rndB)));

            var answer = Exchange(STATUS_MORE, token, out status);
            if (answer == null || status != STATUS_OK || answer.Length != 16)
                return false;

            var rotatedA = DesFireCrypto.AesDecrypt(key, token.AsSpan(16).ToArray(), answer);
            if (!rotatedA.SequenceEqual(DesFireCrypto.RotateLeft(rndA)))
                return false;

            _sessionKey = Concat(rndA.Take(4).ToArray(), rndB.Take(4).ToArray(), rndA.Skip(12).ToArray(), rndB.Skip(12).ToArray());
            _iv = new byte[16];
            return true;
        }

        /// <summary>
        /// A plain command with its data split into frames, and its answer with all frames
        /// collected. Returns the answer data, or null when the card reports an error. In an AES
        /// session the command's CMAC becomes the IV, and the answer's CMAC is checked and becomes
        /// the next one; an error ends the session.
        /// </summary>
        private byte[] Command(byte command, byte[] parameters)
        {
            var offset = Math.Min(FRAME_SIZE, parameters.Length);
            var data = Exchange(command, parameters.Take(offset).ToArray(), out var status);
            var answer = new List<byte>();
            while (data != null)
            {
                answer.AddRange(data);
                if (status != STATUS_MORE)
                    break;

                var next = parameters.Skip(offset).Take(FRAME_SIZE).ToArray();
                offset += next.Length;
                data = Exchange(STATUS_MORE, next, out status);
            }

            if (data == null || status != STATUS_OK)
            {
                _sessionKey = null;
                return null;
            }

            if (_sessionKey == null)
                return answer.ToArray();

            _iv = DesFireCrypto.Cmac(_sessionKey, _iv, Concat(new[] { command }, parameters));
            if (answer.Count < 8)
                return Fail(STATUS_INTEGRITY_ERROR);

            var body = answer.Take(answer.Count - 8).ToArray();
            var mac = DesFireCrypto.Cmac(_sessionKey, _iv, Concat(body, new[] { status }));
            if (!mac.Take(8).SequenceEqual(answer.Skip(body.Length)))
                return Fail(STATUS_INTEGRITY_ERROR);

            _iv = mac;
            return body;
        }

        private byte[] Fail(byte status)
        {
            _sessionKey = null;
            LastResponse = new CardResponse(Array.Empty<byte>(), 0x91, status, status);
            return null;
        }

        /// <summary>
        /// One frame. Returns the answer data and the card's status byte, or null when the reader
        /// fails or the answer is not a DESFire status (SW1 0x91).
        /// </summary>
        private byte[] Exchange(byte command, byte[] data, out byte status)
        {
            var apdu = data.Length > 0
                ? Concat(new byte[] { 0x90, command, 0x00, 0x00, (byte)data.Length }, data, new byte[] { 0x00 })
                : new byte[] { 0x90, command, 0x00, 0x00, 0x00 };

            var response = Transmit(apdu);
            status = response.SW2;
            if (response.SW1 != 0x91)
                return null;

            LastResponse = new CardResponse(response.Data, response.SW1, status, status == STATUS_MORE ? 0 : status);
            return response.Data;
        }

        private static byte[] Aid(uint aid) => ThreeBytes((int)aid);

        private static byte[] ThreeBytes(int value) => new[] { (byte)value, (byte)(value >> 8), (byte)(value >> 16) };

        private static byte[] Xor(byte[] a, byte[] b) => a.Select((x, i) => (byte)(x ^ b[i])).ToArray();

        private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    }
}
