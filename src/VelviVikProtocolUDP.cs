/*
 * Serializes UDP configuration packets by reflection and runs the request and reply exchange over
 * SocketUDP. Record walks the public fields of the concrete type, base class fields first, and
 * writes, reads or measures each by the runtime type of its value, so ToByte, FromByte and Length
 * share one layout. Packet fixes the fields of the configuration exchange.
 * Serv_REQUEST_CONFIG.Send writes one request, then reads replies sized by the reply type's Length
 * until SocketUDP.Read throws TimeoutException, handing each to a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;

namespace DemoVelviVikCTL04_KT02 {
    public class ProtocolUDP {


        /// <summary>
        /// Запись
        /// </summary>
        public class Record {

            /// <summary>
            /// Утэндпойнт с исключением, легаси
            /// 
            /// </summary>
            /// <param name="ExceptionMes">Сообщение исключения</param>
            protected static void Ex(String ExceptionMes) {
                // Every encoding error surfaces as a plain System.Exception carrying this text.
                throw new Exception(ExceptionMes);
            }

            /// <summary>
            /// Создать поля типа :)
            /// </summary>
            /// <param name="ATypeField"></param>
            /// <returns></returns>
            public List<FieldInfo> CreateTypeFields(Type ATypeField) {
                // Precondition: ATypeField derives from Record, since the recursion stops only
                // there; Record itself contributes no fields.
                List<FieldInfo> result = new List<FieldInfo>();

                if (ATypeField == typeof(Record))
                    return result;

                // Base fields come first, so a derived packet appends its own fields after the
                // inherited layout.
                result.AddRange(CreateTypeFields(ATypeField.BaseType));

                // GetFields returns public fields including inherited ones; the DeclaringType
                // filter keeps each field at the level that declares it, so none is written twice,
                // and non-public fields are never serialized.
                foreach (FieldInfo FInfo in ATypeField.GetFields()) {
                    if (FInfo.DeclaringType == ATypeField) {
                        result.Add(FInfo);
                    }
                }

                return result;
            }

            /// <summary>
            /// В массив
            /// </summary>
            /// <returns></returns>
            public Byte[] ToByte() {
                // Writes each field in the order CreateTypeFields gives, with UInt16 values
                // little-endian; since the runtime value picks the encoding, every field must be
                // non-null.
                MemoryStream LMS = new MemoryStream();
                try {
                    BinaryWriter LBW = new BinaryWriter(LMS);
                    try {
                        foreach (FieldInfo Field in CreateTypeFields(this.GetType())) {
                            Object Value = Field.GetValue(this);

                            // A nested Packet is written whole, with its own layout.
                            if (Value is Packet) {
                                LBW.Write((Value as Packet).ToByte());
                            } else
                                if (Value is Enum) {
                                    // Enums are written as their underlying type, and only byte
                                    // and ushort enums are accepted.
                                    TypeCode LTypeCode = (Value as Enum).GetTypeCode();
                                    switch (LTypeCode) {
                                        case TypeCode.Byte:
                                            LBW.Write((Byte)Value);
                                            break;
                                        case TypeCode.UInt16:
                                            LBW.Write((UInt16)Value);
                                            break;
                                        default:
                                            Ex("Enum type: " + LTypeCode.ToString());
                                            break;
                                    }
                                } else
                                    if (Value is Byte) {
                                        LBW.Write((Byte)Value);
                                    } else
                                        if (Value is UInt16)  {
                                            LBW.Write((UInt16)Value);
                                        } else
                                            if (Value is UInt16[])  {
                                                foreach (UInt16 i in (UInt16[])Value) {
                                                    LBW.Write(i);
                                                }
                                            } else
                                                if (Value is Byte[])  {
                                                    // Arrays are written at their current length with no
                                                    // length prefix, so the reader must know that length
                                                    // beforehand.
                                                    LBW.Write((Byte[])Value);
                                                } else
                                                    if (Value is IPAddress) {
                                                        // Addresses are written as GetAddressBytes returns
                                                        // them: 4 bytes for IPv4, 6 for a MAC.
                                                        LBW.Write((Value as IPAddress).GetAddressBytes());
                                                    } else
                                                        if (Value is PhysicalAddress) {
                                                            LBW.Write((Value as PhysicalAddress).GetAddressBytes());
                                                        } else {
                                                            Ex("Type not support - " + Value.ToString());
                                                        }
                        }
                        return LMS.ToArray();
                    } finally {
                        LBW.Close();
                    }
                } finally {
                    LMS.Close();
                }
            }

            /// <summary>
            /// Из массива ...
            /// </summary>
            /// <param name="inBuf"></param>
            public virtual void FromByte(Byte[] inBuf) {
                // Reads the fields in the same order, using each field's current value to learn
                // its type and size, so arrays must already hold the expected length; a short
                // input makes fixed-size reads throw EndOfStreamException.
                MemoryStream LMS = new MemoryStream(inBuf);
                try {
                    BinaryReader LBR = new BinaryReader(LMS);
                    try {
                        foreach (FieldInfo Field in CreateTypeFields(this.GetType())) {
                            Object Value = Field.GetValue(this);

                            // A nested Packet consumes exactly its own Length bytes.
                            if (Value is Packet) {
                                (Value as Packet).FromByte(LBR.ReadBytes((Value as Packet).Length));
                            } else
                                if (Value is Enum) {
                                    TypeCode typeCode = (Value as Enum).GetTypeCode();
                                    switch (typeCode) {
                                        case TypeCode.Byte:
                                            Field.SetValue(this, LBR.ReadByte());
                                            break;
                                        case TypeCode.UInt16:
                                            Field.SetValue(this, LBR.ReadUInt16());
                                            break;
                                        default:
                                            Ex("Enum type: " + typeCode.ToString());
                                            break;
                                    }
                                } else
                                    if (Value is Byte) {
                                        Field.SetValue(this, LBR.ReadByte());
                                    } else
                                        if (Value is UInt16)  {
                                            Field.SetValue(this, LBR.ReadUInt16());
                                        } else
                                            if (Value is UInt16[]) {
                                                // UInt16 arrays are refilled in place, one
                                                // little-endian value per element.
                                                UInt16[] FValue = Value as UInt16[];

                                                for (int i = 0; i < FValue.Length; i++) {
                                                    FValue[i] = LBR.ReadUInt16();
                                                }

                                                Field.SetValue(this, FValue);
                                            } else
                                                if (Value is Byte[]) {
                                                    Byte[] FValue = Value as Byte[];

                                                    // ReadBytes returns fewer bytes at the end of the
                                                    // stream instead of throwing, so a short input can
                                                    // leave this array shorter than before.
                                                    FValue = LBR.ReadBytes(FValue.Length);

                                                    Field.SetValue(this, FValue);
                                                } else
                                                    if (Value is IPAddress) {
                                                        // Fixed 4 and 6 bytes, matching what Length counts
                                                        // for these types.
                                                        Field.SetValue(this, new IPAddress(LBR.ReadBytes(4)));
                                                    } else
                                                        if (Value is PhysicalAddress)  {
                                                            Field.SetValue(this, new PhysicalAddress(LBR.ReadBytes(6)));
                                                        } else {
                                                            Ex("ToByte: Type not support - " + Value.ToString());
                                                        }
                        }
                    } finally {
                        LBR.Close();
                    }
                } finally {
                    LMS.Close();
                }
            }

            
            


            /// <summary>
            /// Длинна записи
            /// </summary>
            public virtual int Length {
                // Recomputed by reflection on each access from the current field values; Read uses
                // it to size the receive buffer and Send to size the request. For Packet, the
                // fields other than sig, fac and cod take 4 + 4 + 4 + 6 + 8 × 1 + 4 + 4 = 34
                // bytes.
                get {
                    Int32 LLen = 0x0;
                    foreach (FieldInfo Field in CreateTypeFields(this.GetType())) {
                        Object LValue = Field.GetValue(this);

                        if (LValue is Packet) {
                            LLen += (LValue as Packet).Length;
                        } else
                            if (LValue is Enum) {
                                TypeCode LTypeCode = (LValue as Enum).GetTypeCode();
                                switch (LTypeCode) {
                                    case TypeCode.Byte:
                                        LLen += 0x1;
                                        break;
                                    case TypeCode.UInt16:
                                        LLen += 0x2;
                                        break;
                                    default:
                                        Ex("Enum type: " + LTypeCode.ToString());
                                        break;
                                }
                            } else
                                if (LValue is Byte) {
                                    LLen += 0x1;
                                } else
                                    if (LValue is UInt16)   {
                                        LLen += 0x2;
                                    } else
                                        if (LValue is UInt16[]) {
                                            // Two bytes per element here, and one per element for
                                            // Byte[] below.
                                            foreach (UInt16 i in (UInt16[])LValue) {
                                                LLen += 0x2;
                                            }
                                        } else
                                            if (LValue is Byte[]) {
                                                foreach (Byte i in (Byte[])LValue) {
                                                    LLen += 0x1;
                                                }
                                            } else
                                                if (LValue is IPAddress) {
                                                    LLen += 0x4;
                                                } else
                                                    if (LValue is PhysicalAddress)   {
                                                        LLen += 0x6;
                                                    } else {
                                                        Ex("Type not support - " + LValue.ToString());
                                                    }
                    }
                    return LLen;
                }
            }

        }

        /// <summary>
        /// Пакет
        /// </summary>
        public class Packet : Record {

            /// <summary>
            /// Генерик функция для чтения
            /// </summary>
            /// <typeparam name="TRead">Падение, с класса пакет (угадай угадайку!?)</typeparam>
            /// <param name="ASock">Сокет.</param>
            /// <returns></returns>
            public static TRead Read<TRead>(SocketUDP ASock) where TRead : Packet, new() {
                // A fresh TRead supplies the field sizes; one datagram fills the buffer, a shorter
                // one leaves its tail zero, and a timeout surfaces as TimeoutException from
                // SocketUDP.Read.
                TRead LResult = new TRead();
                Byte[] LBuf = new Byte[LResult.Length];
                ASock.Read(LBuf);
                LResult.FromByte(LBuf);
                return LResult;
            }

            /// <summary>
            /// Запись в сокет
            /// </summary>
            /// <param name="ASock">Сокет</param>
            public virtual void Write(SocketUDP ASock) {
                // Each call sends the whole record as one datagram.
                ASock.Write(this.ToByte());
            }

            /// <summary>
            /// Сигнатура
            /// </summary>
            public Signature sig = Signature.Call;

            /// <summary>
            /// Фасилити.
            /// </summary>
            public Facility fac = Facility.UDP;

            /// <summary>
            /// Код который передается.
            /// </summary>
            public Code cod = Code.REQUEST_CONFIG;

            /// <summary>
            /// IP адрес.
            /// </summary>
            public IPAddress IP = new IPAddress(new Byte[] { 255, 255, 255, 255 });

            /// <summary>
            /// Маска подсети.
            /// </summary>
            public IPAddress NetMask = new IPAddress(new Byte[] { 255, 255, 255, 255 });

            /// <summary>
            /// IP шлюза.
            /// </summary>
            public IPAddress RouterIP = new IPAddress(new Byte[] { 255, 255, 255, 255 });

            /// <summary>
            /// Мак адрес панели.
            /// </summary>
            public PhysicalAddress MAC = new PhysicalAddress(new Byte[] { 255, 255, 255, 255, 255, 255 });


            /// <summary>
            /// Устройство
            /// </summary>
            public Byte Device = 255;

            /// <summary>
            /// Исполнительные устройства.
            /// </summary>
            public byte Actuator = 255;

            /// <summary>
            /// Количество ридеров.
            /// </summary>
            public Byte ReaderCount = 255;

            /// <summary>
            /// Количество входов.
            /// </summary>
            public byte InputCount = 255;

            /// <summary>
            /// Количество выходов.
            /// </summary>
            public byte OutputCount = 255;

            /// <summary>
            /// Количество заглушек
            /// </summary>
            public byte StubCount = 255;

            /// <summary>
            /// Количество зон контроля доступа.
            /// </summary>
            public byte ZoneCount = 255;


            /// <summary>
            /// Резерв.
            /// </summary>
            public byte Rezerve2 = 255;

            /// <summary>
            ///Параметры устройства
            /// </summary>
            public Byte[] pMaxCardCount = new Byte[] { 255, 255, 255, 255 };

            /// <summary>
            /// Реальный размер хранилища учётных данных
            ///  
            /// </summary>
            public Byte[] Card_Count = new Byte[] { 255, 255, 255, 255 };
        }

        /// <summary>
        /// Пакет запрос настроек Ответ.
        /// </summary>
        public class Ctrl_REQUEST_CONFIG : ProtocolUDP.Packet {

            /// <summary>
            /// Макимальное кол-во карт.
            /// </summary>
            public uint MaxCardCount {
                // Four bytes read little-endian: { 0x10, 0x27, 0x00, 0x00 } gives 0x2710 = 10000.
                get { return ((uint)this.pMaxCardCount[3] << 24) | ((uint)this.pMaxCardCount[2] << 16) | ((uint)this.pMaxCardCount[1] << 8) | (this.pMaxCardCount[0]); }
            }

            /// <summary>
            /// Тип устройства
            /// </summary>
            public ModelType VelvivikModelType { get { return (ModelType)this.Device; } set { this.Device = (byte)value; } }
        }

        /// <summary>
        /// Серверный пакет запроса настроек
        /// </summary>
        public class Serv_REQUEST_CONFIG : ProtocolUDP.Packet {


            /// <summary>
            /// Callback that receives each decoded reply.
            /// </summary>
            public delegate void OnRC<ReadT>(ReadT rc) where ReadT : ProtocolUDP.Packet;
            
            /// <summary>
            /// Precondition: the socket needs a nonzero ReceiveTimeout, since the loop ends only on
            /// TimeoutException; other exceptions, from parsing or from onRC, reach the caller
            /// after the request has been sent.
            /// </summary>
            public static void Send<ReadT, WriteT>(SocketUDP ASock, OnRC<ReadT> onRC)
                where ReadT : ProtocolUDP.Packet, new()
                where WriteT : ProtocolUDP.Serv_REQUEST_CONFIG, new() {

                if (ASock == null)
                    throw new ArgumentNullException("ASock");

                WriteT LServ_REQUEST_CONFIG = new WriteT();

                // Length is taken from the field values a new WriteT starts with.
                Byte[] LBuf = new Byte[LServ_REQUEST_CONFIG.Length];
                for (int i = 0; i < LBuf.Length; i++) {
                    LBuf[i] = 255;
                }

                // Loading an all-0xFF buffer sets every field, arrays included, to 0xFF; sig, fac
                // and cod are assigned afterwards, since FromByte would otherwise overwrite them
                // too.
                LServ_REQUEST_CONFIG.FromByte(LBuf);
                LServ_REQUEST_CONFIG.sig = Signature.Call;
                LServ_REQUEST_CONFIG.fac = Facility.UDP;
                LServ_REQUEST_CONFIG.cod = Code.REQUEST_CONFIG;
                LServ_REQUEST_CONFIG.Write(ASock);

                try {
                    // One request can draw several replies, such as one per controller when sent
                    // to the broadcast address; each is read and handed over in turn.
                    while (true) {

                        ReadT LCtrl_REQUEST_CONFIG = ProtocolUDP.Packet.Read<ReadT>(ASock);
                        onRC(LCtrl_REQUEST_CONFIG);

                        /// Сдвиг потока
                        Thread.Sleep(0);
                    }
                } catch (TimeoutException) {
                    /// Все тайм-аутнуло. Данных больше не приходит!
                }
            }
        }
    }







}
