/*
 * Supporting protocol types for the controller link. ControllerMessage holds one message and
 * converts it to and from bytes. GetMessageBuffer writes a 16-byte header and the payload padded
 * to a 16-byte multiple, optionally AES-encrypted in ECB mode, and PutMessageBuffer parses the
 * 8-byte compact header that ObjectX3.ParseReceive builds. VelvivikSocketJournal acknowledges
 * journal frames and decodes their 16-byte records into JournalMessage objects, rendered through a
 * code table of the form ParseJournalMessageRecords produces. The other helpers build timeout
 * labels, hex text and session-masked password and key blocks.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Xml;
using System.IO;
using System.Security.Cryptography;

namespace DemoVelviVikCTL04_KT02
{
    /// <summary>
    /// Pairs a one-byte timeout code with display text; ToString returns the text so lists can show
    /// the entry directly.
    /// </summary>
    public class VelvivikTimeout
    {
        public readonly byte number;
        public readonly string text;

        public VelvivikTimeout(byte number, string text)
        {
            this.number = number;
            this.text = text;
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class VelvivikHelper
    {

        /// <summary>
        /// Built once by the static constructor with 256 entries, one per byte value in code order,
        /// so the list index equals the code.
        /// </summary>
        static List<VelvivikTimeout> timeouts;
        static VelvivikHelper()
        {
            timeouts = new List<VelvivikTimeout>();
            VelvivikTimeout p = null;

            p = new VelvivikTimeout(0, "0 sec");
            timeouts.Add(p);
            p = new VelvivikTimeout(1, "0.25 sec");
            timeouts.Add(p);
            p = new VelvivikTimeout(2, "0.5 sec");
            timeouts.Add(p);
            p = new VelvivikTimeout(3, "0.75 sec");
            timeouts.Add(p);
            // Codes 4 to 254 map to 1 to 251 whole seconds, code minus 3; e.g. code 8 reads "5
            // sec".
            for (byte i = 1; i < 252; ++i)
            {
                p = new VelvivikTimeout((byte)(i + 3), i + " sec");
                timeouts.Add(p);
            }
            p = new VelvivikTimeout(255, "Infinitely");
            timeouts.Add(p);

        }

        /// <summary>
        /// Returns the shared list itself, so a change made by one caller is seen by all.
        /// </summary>
        public static List<VelvivikTimeout> Timeouts
        {
            get { return timeouts; }
        }

        /// <summary>
        /// Formats each byte as "0xHH; " and removes the final space. For example {0x01, 0xAB}
        /// gives "0x01; 0xAB;" and an empty array gives "null".
        /// </summary>
        public static string ByteArrayToStringInHex(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length / 2);
            foreach (byte b in bytes)
            {
                hex.Append(String.Format(System.Globalization.CultureInfo.InvariantCulture, "0x{0:X2}; ", b));
            }
            string res = hex.ToString();
            if (res.Length > 1) res = res.Remove(res.Length - 1, 1);
            else res = "null";
            return res;
        }

        /// <summary>
        /// Reads Record elements from an XML string into a table keyed by (Mask &lt;&lt; 8) + Code,
        /// keeping each record's Code, Mask, Type, Parser and trimmed text. For duplicate keys the
        /// first record wins, and any parse error stops reading and returns the entries collected
        /// so far.
        /// </summary>
        public static Dictionary<int, JournalMessageRecord> ParseJournalMessageRecords(string strXML)
        {

            Dictionary<int, JournalMessageRecord> res = new Dictionary<int, JournalMessageRecord>();
            try
            {
                // Create an XML reader for this string.
                XmlReader reader = XmlReader.Create(new StringReader(strXML));
                int code = 0;
                int mask = 0;
                int type = 0;
                int parser = 0;
                string text = "";

                //бежим по всем элементам собранного XML документа
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            if (reader.Name == "Record")
                            {
                                // Reset at each Record start so missing attributes default to 0
                                // and a record without text gets an empty string.
                                code = mask = type = parser = 0;
                                text = "";
                                if (reader.HasAttributes)
                                {
                                    reader.MoveToFirstAttribute();
                                    do
                                    {
                                        switch (reader.Name)
                                        {
                                            case "Code":
                                                code = GetStrToInt(reader.Value);
                                                break;
                                            case "Mask":
                                                mask = GetStrToInt(reader.Value);
                                                break;
                                            case "Type":
                                                type = GetStrToInt(reader.Value);
                                                break;
                                            case "Parser":
                                                parser = GetStrToInt(reader.Value);
                                                break;
                                        }
                                    }
                                    while (reader.MoveToNextAttribute());
                                    // Moving back to the element lets the reader continue into the
                                    // element's content instead of staying on its last attribute.
                                    reader.MoveToElement();
                                }
                            }

                            break;
                        case XmlNodeType.EndElement:
                            {
                                if (reader.Name == "Record")
                                {
                                    // Example: Mask 2 and Code 0x11 give 0x211 (529), the same key
                                    // JournalMessageRecord.codeFull and ParseJournalMessage
                                    // compute.
                                    int fullcode = (mask << 8) + code;
                                    if (!res.ContainsKey(fullcode))
                                    {
                                        res.Add(fullcode, new JournalMessageRecord(code, mask, type, text, parser));
                                    }

                                }
                                break;
                            }

                        case XmlNodeType.Text:
                            text = reader.Value;
                            text = text.Trim();
                            break;
                        case XmlNodeType.Attribute:
                            break;
                    }
                }


            }
            catch (Exception)
            {
            }

            return res;
        }

        /// <summary>
        /// Accepts decimal or 0x-prefixed hex text; one or two characters go through
        /// XmlConvert.ToInt32 as decimal. "0x1F" gives 31 and "12" gives 12, while null or empty
        /// gives 0. Malformed input throws, which ends ParseJournalMessageRecords.
        /// </summary>
        static private int GetStrToInt(string str)
        {
            if (str == null) return 0;
            if (str.Length == 0) return 0;
            if (str.Length <= 2)
            {
                return XmlConvert.ToInt32(str);
            }

            int res = 0;
            if (str[0] == '0' && str[1] == 'x')
            {
                // hex
                str = str.Substring(2);

                res = int.Parse(str, System.Globalization.NumberStyles.AllowHexSpecifier);
            }
            else
            {
                res = Convert.ToInt32(str);
            }
            return res;
        }


    }

    public class PasswordSupport
    {
        /// <summary>
        /// Places the password in a 26-byte block of random bytes at a random Offset. Each
        /// character is XORed with the session id's low byte at even positions and high byte at odd
        /// positions, then split across two bytes. Example: session 200 (0xC8) and 'A' (0x41) at
        /// position 0 give 0x89; its low 3 bits 001 go to the top of byte Offset-1 as 0x20, and
        /// 0x89 &gt;&gt; 3 = 0x11 is stored at Offset.
        /// </summary>
        public static CtrlPass ToCtrlPass(string Pass, Int32 SessionId)
        {
            CtrlPass p = new CtrlPass();
            // Passwords of 26 or more characters throw, leaving room for the byte before Offset.
            if (p.Pass.Length - 1 < Pass.Length)
            {
                throw (new Exception("Too long password: " + p.Pass.Length + " symbols"));
            }

            Random rnd = new Random();
            rnd.NextBytes(p.Musor);
            rnd.NextBytes(p.Pass);
            // Random.Next's bound is exclusive, so Offset runs from 1 to 25 minus the length
            // (exactly 1 for 25 characters) and the last index written stays at most 24.
            p.Offset = (byte)(1 + rnd.Next(p.Pass.Length - 1 - Pass.Length));
            p.Size = (byte)Pass.Length;

            Byte bHi = (byte)(SessionId >> 8);
            Byte bLo = (byte)SessionId;

            for (int i = 0; i < Pass.Length; i++)
            {
                Byte bRealValue;

                if (i % 2 == 1)
                {
                    // Characters above 0xFF lose their high bits in the byte cast.
                    bRealValue = (byte)(Pass[i] ^ bHi);
                }
                else
                {
                    bRealValue = (byte)(Pass[i] ^ bLo);
                }

                Byte bRealPreValue = (byte)(bRealValue & 7);
                bRealPreValue <<= 5;
                bRealValue >>= 3;

                // Writing byte Offset+i in full and then merging the next character's low bits
                // into its top 3 bits is safe because a shifted value never exceeds 0x1F. The low
                // 5 bits of byte Offset-1 keep their random value.
                p.Pass[p.Offset + i - 1] = (byte)((p.Pass[p.Offset + i - 1] & 0x1F) | bRealPreValue);
                p.Pass[p.Offset + i] = bRealValue;
            }

            return p;
        }
        public class CtrlPass
        {
            public byte Offset, Size;
            public byte[] Musor = new byte[3];
            public byte[] Pass = new byte[26];

            /// <summary>
            /// Serialized layout: 3 random bytes, Offset, Size, then the 26-byte block, 31 bytes in
            /// total.
            /// </summary>
            public byte[] Bytes
            {
                get
                {
                    byte[] copy = new byte[Musor.Length + 2 + Pass.Length];
                    Musor.CopyTo(copy, 0);
                    copy[3] = Offset;
                    copy[4] = Size;
                    Pass.CopyTo(copy, 5);
                    return copy;
                }
            }
        }

    }

    public class CtrlKeySupport
    {
        /// <summary>
        /// Same masking scheme as ToCtrlPass, applied to a key placed in a 21-byte block. Keys must
        /// be at most 20 bytes, since longer ones give Random.Next a negative bound, which throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static CtrlCryptKey GetCryptKeyForCtrl(byte[] ACryptKey, Int32 SessionId)
        {
            CtrlCryptKey res = new CtrlCryptKey();

            Random rnd = new Random();
            rnd.NextBytes(res.aTrash);
            rnd.NextBytes(res.CryptKey);
            res.Offset = (byte)(1 + rnd.Next(res.CryptKey.Length - 1 - ACryptKey.Length));
            res.Size = (byte)(ACryptKey.Length);

            Byte bHi = (byte)(SessionId >> 8);
            Byte bLo = (byte)(SessionId);

            for (int i = 0; i < ACryptKey.Length; i++)
            {
                Byte bRealValue;

                if (i % 2 == 1)
                {
                    bRealValue = (byte)(ACryptKey[i] ^ bHi);
                }
                else
                {
                    bRealValue = (byte)(ACryptKey[i] ^ bLo);
                }

                Byte bRealPreValue = (byte)(bRealValue & 7);
                bRealPreValue <<= 5;
                bRealValue >>= 3;

                res.CryptKey[res.Offset + i - 1] = (byte)((res.CryptKey[res.Offset + i - 1] & 0x1F) | bRealPreValue);
                res.CryptKey[res.Offset + i] = bRealValue;
            }

            return res;
        }
        public class CtrlCryptKey
        {
            public byte Offset, Size;
            public byte[] aTrash = new byte[3];
            public byte[] CryptKey = new byte[21];
            /// <summary>
            /// Serialized layout: 3 random bytes, Offset, Size, then the 21-byte block, 26 bytes in
            /// total.
            /// </summary>
            public byte[] ToBytes
            {
                get
                {
                    byte[] copy = new byte[aTrash.Length + 2 + CryptKey.Length];
                    aTrash.CopyTo(copy, 0);
                    copy[3] = Offset;
                    copy[4] = Size;
                    CryptKey.CopyTo(copy, 5);
                    return copy;
                }
            }
        }
    }


    public class VelvivikException : Exception
    {
        public VelvivikException(string message)
            : base(message)
        {

        }
    }
    /// <summary>
    /// One controller message: signature, facility, code and session id plus a growable payload.
    /// </summary>
    public class ControllerMessage
    {
        /// <summary>
        /// New messages default to Signature.Call; replies set Signature.Return explicitly.
        /// </summary>
        private Signature signature = Signature.Call;
        private Facility facility;
        private Code code;
        private int sessionId;
        private CData data = new CData();

        public IPEndPoint remotendpoint;

        /// <summary>
        /// Each instance creates its own AES provider in ECB mode without padding; GetMessageBuffer
        /// pads the payload to whole 16-byte blocks itself.
        /// </summary>
        public ControllerMessage()
        {
            aesProvider = new AesCryptoServiceProvider();
            aesProvider.Mode = CipherMode.ECB;
            aesProvider.KeySize = 128;
            aesProvider.Padding = PaddingMode.None;
        }

        public Signature Signature
        {
            get { return signature; }
            set { signature = value; }
        }
        public Facility Facility
        {
            get { return facility; }
            set { facility = value; }
        }
        public Code Code
        {
            get { return code; }
            set { code = value; }
        }
        public int SessionId
        {
            get { return sessionId; }
            set { sessionId = value; }
        }
        public CData Data
        {
            get { return data; }
        }

        /// <summary>
        /// When non-null, GetMessageBuffer encrypts with this key. The encryptor built from it is
        /// cached on first use, so later key changes do not affect this instance.
        /// </summary>
        public byte[] aCryptKey;
        private AesCryptoServiceProvider aesProvider;
        private ICryptoTransform cryptoEncryptor;

        /// <summary>
        /// Wraps a List&lt;byte&gt; exposing only append, clear, indexed read, count and copy, so
        /// callers cannot remove or replace bytes.
        /// </summary>
        public class CData
        {
            public void Add(byte b)
            {
                _Data.Add(b);
            }
            public void Clear()
            {
                _Data.Clear();
            }
            public int Count
            {
                get { return _Data.Count; }
            }
            public byte this[int index]
            {
                get { return _Data[index]; }
            }
            /// <summary>
            /// Copies up to the shorter of the two lengths; extra destination bytes keep their
            /// values.
            /// </summary>
            public void CopyTo(byte[] dest)
            {
                int MinCount = Math.Min(dest.Length, _Data.Count);
                for (int i = 0; i < MinCount; i++)
                {
                    dest[i] = _Data[i];
                }
            }
            public byte[] ToArray()
            {
                return _Data.ToArray();
            }
            private List<byte> _Data = new List<byte>();
        }
        /// <summary>
        /// Header layout: signature, 0, command word little-endian, facility, code, padded size,
        /// real size, six zeros. Example: session 200, facility 1 and code 2 give 200 ^ 0x102 =
        /// 0x1CA, stored as CA 01; a 17-byte payload has padded size 32.
        /// </summary>
        public byte[] GetMessageBuffer()
        {
            Int32 Command = sessionId ^ ((((byte)(facility) << 8) + (byte)(code)));

            int size = this.data.Count;
            int aes_size = 0;
            // Rounds the payload up to a multiple of 16 and stays 0 for an empty payload, e.g. 17
            // gives 32 and 16 stays 16.
            if (size > 0)
            {
                if (size % 16 > 0)
                {
                    aes_size = size + (16 - size % 16);
                }
                else
                {
                    aes_size = size;
                }
            }


            byte[] buff = new byte[16] { 
                (byte)signature,0,(byte)((Command)&0xFF),(byte)(Command >> 8), 
                (byte)facility,(byte)code,(byte)((aes_size)&0xFF),(byte)(aes_size>>8),
                (byte)((size)&0xFF),(byte)(size>>8),0,0,0,0,0,0};

            byte[] aesbuff = new byte[aes_size];

            // Header and padded payload are encrypted as separate streams with the same transform.
            // In ECB each block is handled independently, so this gives the same bytes as
            // encrypting them together. Any failure is traced and yields an empty array.
            if (aCryptKey != null)
            {
                try
                {
                    byte[] iv = null;


                    // Create the streams used for encryption.

                    if (cryptoEncryptor == null)
                    {
                        cryptoEncryptor = aesProvider.CreateEncryptor(aCryptKey, iv);
                    }

                    MemoryStream headerStream = new MemoryStream();
                    CryptoStream csEncryptHeader = new CryptoStream(headerStream, cryptoEncryptor, CryptoStreamMode.Write);

                    csEncryptHeader.Write(buff, 0, buff.Length);

                    csEncryptHeader.FlushFinalBlock();

                    byte[] encryptedHeader = headerStream.ToArray();

                    headerStream.Close();
                    csEncryptHeader.Clear();
                    csEncryptHeader.Close();



                    byte[] encryptedData = new byte[0];
                    if (data.Count > 0)
                    {

                        MemoryStream dataStream = new MemoryStream();
                        CryptoStream csEncryptData = new CryptoStream(dataStream, cryptoEncryptor, CryptoStreamMode.Write);

                        // aesbuff already has the rounded size, so bytes past the real data stay 0
                        // and serve as padding.
                        for (int i = 0; i <= data.Count - 1; i++)
                        {
                            aesbuff[i] = data[i];
                        }
                        csEncryptData.Write(aesbuff, 0, aesbuff.Length);

                        csEncryptData.FlushFinalBlock();

                        encryptedData = dataStream.ToArray();

                        csEncryptData.Clear();
                        csEncryptData.Close();
                        dataStream.Close();
                    }

                    byte[] d = new byte[encryptedHeader.Length + encryptedData.Length];
                    for (int i = 0; i <= encryptedHeader.Length - 1; i++)
                    {
                        d[i] = encryptedHeader[i];
                    }
                    for (int i = encryptedHeader.Length; i <= encryptedHeader.Length + encryptedData.Length - 1; i++)
                    {
                        d[i] = encryptedData[i - encryptedHeader.Length];
                    }
                    return d;
                }
                catch (Exception ex)
                {
                    Trace.Write(ex.Message);
                    return new byte[0];
                }

            }
            else
            {
                // Plain path: header followed by the data; bytes between size and aes_size remain
                // 0 in the new array.
                byte[] buffer = new byte[buff.Length + aes_size];
                for (int i = 0; i <= buff.Length - 1; i++)
                {
                    buffer[i] = buff[i];
                }
                for (int i = 0; i <= size - 1; i++)
                {
                    buffer[i + buff.Length] = data[i];
                }
                return buffer;
            }
        }


        /// <summary>
        /// Parses the compact form built by ObjectX3.ParseReceive: signature at 0, command word at
        /// 2-3, facility at 4, code at 5, data length at 6-7 and data from 8. Under a listed
        /// facility, an unlisted code byte leaves code at its previous value.
        /// </summary>
        public void PutMessageBuffer(byte[] buff)
        {
            int DataSize;

            if (buff.Length < 8)
            {
                throw new VelvivikException("PutCommandBuffer buff.Length < 8");
            }
            //Signature type
            signature = (Signature)buff[0];

            // Bytes 2-3 are the command word here; the value is used only to recover sessionId
            // below.
            DataSize = (buff[3] << 8) + (buff[2]);


            facility = (Facility)buff[4];

            switch (facility)
            {
                case Facility.CONTROL:
                    {
                        switch (buff[5])
                        {
                            case 1:
                                {
                                    code = Code.REQUEST_CONFIG;
                                    break;
                                }
                            case 2:
                                {
                                    code = Code.CHANGE_CONFIG;
                                    break;
                                }
                            case 3:
                                {
                                    code = Code.SET_FACTORY_CONFIG;
                                    break;
                                }
                            case 4:
                                {
                                    code = Code.CNFG_READERS;
                                    break;
                                }
                            case 6:
                                {
                                    code = Code.CNFG_SPATIAL_ZONE;
                                    break;
                                }
                            case 7:
                                {
                                    code = Code.CNFG_ALARM_GENERATOR;
                                    break;
                                }

                        }
                        break;
                    }

                case Facility.GROUP_CONTROL:
                    {
                        switch (buff[5])
                        {
                            case 1:
                                {
                                    code = Code.REQUEST_CONFIG;
                                    break;
                                }
                            case 2:
                                {
                                    code = Code.CHANGE_CONFIG;
                                    break;
                                }
                        }
                        break;
                    }

                case Facility.DATA:
                    {
                        switch (buff[5])
                        {
                            case 1:
                                {
                                    code = Code.REQUEST_CONFIG;
                                    break;
                                }
                            case 2:
                                {
                                    code = Code.CHANGE_CONFIG;
                                    break;
                                }
                            case 3:
                                {
                                    code = Code.SET_FACTORY_CONFIG;
                                    break;
                                }
                            case 4:
                                {
                                    code = Code.CNFG_READERS;
                                    break;
                                }
                        }
                        break;
                    }

                case Facility.DIAGNOSTIC:
                    {
                        switch (buff[5])
                        {
                            case 1:
                                {
                                    code = Code.REQUEST_CONFIG;
                                    break;
                                }
                            case 2:
                                {
                                    code = Code.CHANGE_CONFIG;
                                    break;
                                }
                            case 3:
                                {
                                    code = Code.SET_FACTORY_CONFIG;
                                    break;
                                }
                            case 4:
                                {
                                    code = Code.CNFG_READERS;
                                    break;
                                }
                        }
                        break;
                    }

                case Facility.UPLOAD:
                    {
                        switch (buff[5])
                        {
                            case 1:
                                {
                                    code = Code.REQUEST_CONFIG;
                                    break;
                                }
                            case 2:
                                {
                                    code = Code.CHANGE_CONFIG;
                                    break;
                                }
                        }
                        break;
                    }

                case Facility.ID_CONTROL:
                    {
                        switch (buff[5])
                        {
                            case 1:
                                {
                                    code = Code.REQUEST_CONFIG;
                                    break;
                                }
                            case 2:
                                {
                                    code = Code.CHANGE_CONFIG;
                                    break;
                                }
                            case 3:
                                {
                                    code = Code.SET_FACTORY_CONFIG;
                                    break;
                                }
                            case 4:
                                {
                                    code = Code.CNFG_READERS;
                                    break;
                                }
                        }
                        break;
                    }

                case Facility.SERVICE:
                    {
                        byte tcode = buff[5];
                        switch (tcode)
                        {
                            case 1: { code = Code.REQUEST_CONFIG; break; }
                        }
                        break;
                    }

                // Facilities without their own case take the code byte as the Code value directly.
                default: code = (Code)buff[5];
                    break;




            }

            // With C# precedence this is ((facility << 8) + code) ^ command, which reverses the
            // XOR in GetMessageBuffer; e.g. command 0x1CA with facility 1 and code 2 gives 200.
            sessionId = ((byte)(facility) << 8) + (byte)(code) ^ DataSize;

            // DataSize is reused for the payload length. A buffer shorter than 8 plus that length
            // throws VelvivikException, and trailing extra bytes are ignored.
            DataSize = (buff[7] << 8) + (buff[6]);

            if (buff.Length < 8 + DataSize)
            {
                throw new VelvivikException("ControllerMessage.PutMessageBuffer buff.Length < 8  + dataSize");
            }

            data.Clear();
            for (int i = 0; i < DataSize; i++)
            {
                data.Add(buff[i + 8]);


            }
        }

    }

    /// <summary>
    /// One journal event type from the XML table; parser selects how JournalRecordToString formats
    /// text.
    /// </summary>
    public class JournalMessageRecord
    {
        public readonly int code;
        public readonly int mask;
        public readonly int category;
        public readonly int parser;

        public readonly string text = "";

        public JournalMessageRecord(int code, int mask, int category, string text, int parser)
        {
            this.code = code;
            this.mask = mask;
            this.category = category;
            this.text = text;
            this.parser = parser;
        }

        /// <summary>
        /// Same key as ParseJournalMessageRecords and ParseJournalMessage use, e.g. mask 2 and code
        /// 0x11 give 529.
        /// </summary>
        public int codeFull
        {
            get 
            {
                return (mask << 8) + code;
            }
        }
    }
    /// <summary>
    /// A decoded journal entry. The readonly fields come from the 16-byte record; the public string
    /// fields are filled afterwards by ParseJournalMessage and ObjectX3.AddRegEvent.
    /// </summary>
    public class JournalMessage
    {
        public readonly DateTime date;
        public readonly bool alarm;
        public readonly int mask;
        public readonly int code;


        public readonly string text;
        public readonly byte[] data;
        public string lettore;
        public string seriale;
        public string ip;
        public string nometornello;
        public string lettore1As;
        public string lettore2As;
        public string verso;

        /// <summary>
        /// In the newer layout this carries the two-bit category from byte 0; the older layout
        /// passes 0.
        /// </summary>
        public int message_length=0;
             

        public JournalMessage(DateTime date, bool alarm, int mask, int code, string text, byte[] data, int message_length=0)
        {


            this.date = date;
            this.alarm = alarm;
            this.mask = mask;
            this.code = code;
            this.text = text;
            this.data = data;

            this.message_length = message_length;
        }
    }

    public class ReceiveJournalEventArgs : EventArgs
    {
        public readonly JournalMessage message;

        public ReceiveJournalEventArgs(JournalMessage message)
        {
            this.message = message;
        }
    }
    /// <summary>
    /// Journal socket: acknowledges each journal frame and splits its payload into 16-byte records
    /// for decoding. EventList is created empty here, and codes missing from it are rendered as
    /// hex.
    /// </summary>
    public class VelvivikSocketJournal : VelvivikSocket
    {
        public event SocketJournalReceiveEventHandler SocketJournalReceive;

        protected Dictionary<int, JournalMessageRecord> EventList = new Dictionary<int, JournalMessageRecord>();

        public VelvivikSocketJournal()
        {

        }

        /// <summary>
        /// SERVICE frames are ignored. CHANGE_CONFIG and REQUEST_CONFIG frames get a one-byte 0
        /// reply with Signature.Return, the same session and this socket's key before any records
        /// are parsed; other codes get no reply and no parsing.
        /// </summary>
        protected override void OnReceiveMessage(ControllerMessage message)
        {
            if (message.Facility == Facility.SERVICE)
            {
                return;
            }
            if (message.Code == Code.CHANGE_CONFIG || message.Code == Code.REQUEST_CONFIG)
            {
                ControllerMessage returnMessage = new ControllerMessage();
                returnMessage.Signature = Signature.Return;
                returnMessage.SessionId = message.SessionId;
                returnMessage.Facility = message.Facility;
                returnMessage.Code = message.Code;

                returnMessage.aCryptKey = this.aCryptKey;

                returnMessage.Data.Add(0x00);
                SendMessage(returnMessage);
                if (SocketJournalReceive != null)
                {
                    // Steps through the payload 16 bytes at a time and expects its length to be a
                    // multiple of 16. With a partial trailing record, the Data indexer throws
                    // ArgumentOutOfRangeException before that record is parsed.
                    for (int pos = 0; message.Data.Count > pos; pos = pos + 16)
                    {
                        byte[] buf16 = new byte[16];
                        for (int j = 0; j < 16; j++)
                        {
                            buf16[j] = message.Data[j + pos];
                        }
                        ParseJournalMessage(buf16, message.remotendpoint);

                    }
                }
            }
        }

        /// <summary>
        /// Static, so it selects the record layout for every instance at once.
        /// </summary>
        public static Boolean OldParsing = true;
        /// <summary>
        /// Decodes one 16-byte record into a JournalMessage and raises SocketJournalReceive. Any
        /// exception, such as an invalid date rejected by DateTime's constructor, drops the record
        /// silently.
        /// </summary>
        private void ParseJournalMessage(byte[] buff, EndPoint endpoint)
        {
            try
            {

                int CatACPM;
                int second, minute, hour, day, month, year;
                bool Alarm;

                int mask;
                int code;
                DateTime date;

                int fullcode;
                if (OldParsing)
                {
                    // Older layout: bytes 0-4 pack second (6 bits), minute (6), hour (5), day (5),
                    // month (4), year offset (7) and the alarm bit, with the low six bits of byte
                    // 4 as mask and byte 5 as code. Example: byte 0 = 0x79 gives second 30 and the
                    // top minute bits 01.
                    second = (buff[0] >> 2) & 0x3F;
                    minute = ((buff[0] & 0x03) << 4) + ((buff[1] >> 4) & 0x0F);
                    hour = ((buff[1] & 0x0F) << 1) + ((buff[2] & 0x80) >> 7);
                    day = (buff[2] & 0x7C) >> 2;
                    month = ((buff[2] & 0x03) << 2) + ((buff[3] & 0xC0) >> 6);
                    year = 2000 + ((buff[3] & 0x3F) << 1) + ((buff[4] >> 7) & 0x01);

                    Alarm = ((buff[4] >> 6) & 0x01) == 1; // Alarm

                    date = new DateTime(year, month, day, hour, minute, second);


                    code = buff[5];
                    mask = buff[4] & 0x3F;

                    // The ten data bytes 6-15 also include the reader byte 7 and the serial bytes
                    // 8-15 read below.
                    byte[] data = new byte[10];
                    for (int i = 0; i < 10; i++)
                    {
                        data[i] = buff[6 + i];
                    }

                    fullcode = code + (mask << 8);

                    JournalMessageRecord rec = null;
                    if (EventList.ContainsKey(fullcode))
                    {
                        rec = EventList[fullcode];
                    }
                    JournalMessage msg = null;
                    int MessageLength = 0;
                    if (rec == null)
                    {
                        msg = new JournalMessage(date, Alarm, mask, code, VelvivikHelper.ByteArrayToStringInHex(data), data, MessageLength);
                    }
                    else
                    {
                        msg = new JournalMessage(date, Alarm, mask, code, JournalRecordToString(rec, data), data, MessageLength);
                    }
                    msg.ip = (endpoint as IPEndPoint).Address.ToString();
                    // Records come from 16-byte buffers, so seriale is always set: bytes 15 down
                    // to 8 as 16 upper-case hex digits, most significant first.
                    if (buff.Length == 16)
                    {
                        msg.seriale = buff[15].ToString("X2") + buff[14].ToString("X2") + buff[13].ToString("X2") + buff[12].ToString("X2") + buff[11].ToString("X2") + buff[10].ToString("X2") + buff[9].ToString("X2") + buff[8].ToString("X2");
                    }
                    // Byte 7 equal to 0x40 marks reader 1; every other value is reported as reader
                    // 2.
                    if (buff[7] == 0x40)
                    {
                        msg.lettore = "1";
                    }
                    else
                    {
                        msg.lettore = "2";
                    }

                    if (SocketJournalReceive != null)
                    {
                        SocketJournalReceive(this, new ReceiveJournalEventArgs(msg));
                    }
                }
                else
                {
                    // Newer layout: byte 0 holds a two-bit category in its top bits and the
                    // six-bit mask below it, byte 1 the code. The date and alarm bits use the same
                    // packing as the older layout, moved to bytes 2-6.
                    CatACPM = (buff[0] >> 6) & 0x03;

                    second = (buff[2] >> 2) & 0x3f; // Second

                    minute = ((buff[2 + 0] & 0x03) << 4) | ((buff[2 + 1] >> 4) & 0x0f); // Minute

                    hour = ((buff[2 + 1] << 1) & 0x1e) | ((buff[2 + 2] >> 7) & 0x01); // Hour

                    day = (buff[2 + 2] >> 2) & 0x1f; // Day

                    month = ((buff[2 + 2] << 2) & 0x0c) | ((buff[2 + 3] >> 6) & 0x03); // Month

                    year = (2000 + ((((buff[2 + 3] & 0x3f) << 1) | ((buff[2 + 4] >> 7) & 0x01)))); // Year

                    Alarm = ((buff[2 + 4] >> 6) & 0x01) == 1; // Alarm

                    date = new DateTime(year, month, day, hour, minute, second);

                    code = buff[1];
                    mask = buff[0] & 0x3F;

                    byte[] data = new byte[10];
                    for (int i = 0; i < 10; i++)
                    {
                        data[i] = buff[6 + i];
                    }

                    fullcode = code + (mask << 8);

                    JournalMessageRecord rec = null;
                    if (EventList.ContainsKey(fullcode))
                    {
                        rec = EventList[fullcode];
                    }
                    JournalMessage msg = null;
                    if (rec == null)
                    {
                        msg = new JournalMessage(date, Alarm, mask, code, VelvivikHelper.ByteArrayToStringInHex(data), data, CatACPM);
                    }
                    else
                    {
                        msg = new JournalMessage(date, Alarm, mask, code, JournalRecordToString(rec, data), data, CatACPM);
                    }
                    msg.ip = (endpoint as IPEndPoint).Address.ToString();
                    if (buff.Length == 16)
                    {
                        msg.seriale = buff[15].ToString("X2") + buff[14].ToString("X2") + buff[13].ToString("X2") + buff[12].ToString("X2") + buff[11].ToString("X2") + buff[10].ToString("X2") + buff[9].ToString("X2") + buff[8].ToString("X2");
                    }
                    if (buff[7] == 0x40)
                    {
                        msg.lettore = "1";
                    }
                    else
                    {
                        msg.lettore = "2";
                    }

                    if (SocketJournalReceive != null)
                    {
                        SocketJournalReceive(this, new ReceiveJournalEventArgs(msg));
                    }
                }

            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Uses rec.text as a composite format string. Parser 1: {0} is data[0], {1} a 48-bit value
        /// from data 4-9, {2} a 16-bit value from data 2-3. Parser 2: {0} is data[0]. Parser 3: {0}
        /// is a 64-bit value from data 2-9. Parser 0 returns the text unchanged, and other values
        /// give hex.
        /// </summary>
        protected string JournalRecordToString(JournalMessageRecord rec, byte[] data)
        {
            string message;
            switch (rec.parser)
            {
                case 0:
                    {
                        message = rec.text;
                        break;
                    }

                case 1:
                    {

                        // Little-endian: data[2] = 0x34 and data[3] = 0x12 give 0x1234 (4660).
                        long param = data[2] | ((long)data[3] << 8);
                        long param2 = data[4] | ((long)data[5] << 8) | ((long)data[6] << 16) | ((long)data[7] << 24) | ((long)data[8] << 32) | ((long)data[9] << 40);

                        StringBuilder sb = new StringBuilder();
                        // A format item beyond the supplied arguments makes AppendFormat throw
                        // FormatException, which the catch in ParseJournalMessage absorbs,
                        // dropping the record.
                        sb.AppendFormat(rec.text, data[0], param2, param);

                        message = sb.ToString();
                        break;
                    }


                case 2:
                    {
                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat(rec.text, data[0]);

                        message = sb.ToString();
                        break;
                    }

                case 3:
                    {

                        // data[9] shifted by 56 lands in the sign bit, so param is negative when
                        // data[9] is 0x80 or more.
                        long param = data[2] | ((long)data[3] << 8) | ((long)data[4] << 16) | ((long)data[5] << 24) | ((long)data[6] << 32) | ((long)data[7] << 40) | ((long)data[8] << 48) | ((long)data[9] << 56);



                        StringBuilder sb = new StringBuilder();
                        sb.AppendFormat(rec.text, param);

                        message = sb.ToString();
                        break;
                    }

                default:
                    {
                        message = VelvivikHelper.ByteArrayToStringInHex(data);
                        break;
                    }
            }
            return message;
        }
    }
}
