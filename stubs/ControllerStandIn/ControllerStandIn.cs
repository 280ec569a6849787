// Stands in for the VelviVik CT/L04 turnstile controller, a device these machines lack: a plain
// stand-in that answers discovery on UDP 18900 and serves the TCP channels 18902-18906 as
// ../shared/protocol.md describes them, so that the library's code can run against it.
// ControllerStandIn <ip> [card ...]
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace DemoVelviVikCTL04_KT02
{
    public class ControllerStandIn
    {
        public string FirmwareVersion = "3.2.1.0";
        public readonly PhysicalAddress MAC = new PhysicalAddress(new byte[] { 0x02, 0x56, 0x56, 0x00, 0x04, 0x01 });
        public readonly ConcurrentDictionary<Int64, bool> Cards = new ConcurrentDictionary<Int64, bool>();
        public readonly ConcurrentQueue<string> Received = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Sent = new ConcurrentQueue<string>();

        private const int FirstPort = 18902;
        private readonly IPAddress ip;
        private readonly Int64[] cardsToPresent;
        private readonly TcpListener[] listeners = new TcpListener[5];
        private readonly Socket[] pcs = new Socket[5];
        private readonly bool[] registered = new bool[5];
        private UdpClient udp;
        private Timer keepAlive;
        private byte requestId = 0;

        public ControllerStandIn(IPAddress ip, params Int64[] cardsToPresent)
        {
            this.ip = ip;
            this.cardsToPresent = cardsToPresent;
        }

        public static void Main(string[] args)
        {
            ControllerStandIn standIn = new ControllerStandIn(IPAddress.Parse(args[0]), args.Skip(1).Select(Int64.Parse).ToArray());
            standIn.Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            udp = new UdpClient(new IPEndPoint(IPAddress.Any, 18900));
            Run(AnswerDiscovery);
            for (int i = 0; i < listeners.Length; i++)
            {
                int port = FirstPort + i;
                listeners[i] = new TcpListener(IPAddress.Any, port);
                listeners[i].Start();
                Run(() => Serve(port));
            }
            keepAlive = new Timer(state => Send(18902, Message(Signature.Call, Facility.SERVICE, Code.REQUEST_CONFIG, 0)), null, 3000, 3000);
        }

        public void Stop()
        {
            keepAlive.Dispose();
            udp.Close();
            for (int i = 0; i < listeners.Length; i++)
            {
                listeners[i].Stop();
                if (pcs[i] != null) pcs[i].Close();
            }
        }

        public bool Connected(int port)
        {
            return pcs[port - FirstPort] != null;
        }

        public bool Registered(int port)
        {
            return registered[port - FirstPort];
        }

        /// <summary>
        /// A card held to a reader: identification, then verification or a registration record.
        /// </summary>
        public void Present(Int64 card, byte reader)
        {
            if (Registered(18904))
                Send(18904, Message(Signature.Call, Facility.ID_CONTROL, Code.CNFG_READERS, 0, new byte[] { reader }.Concat(BitConverter.GetBytes(card)).ToArray()));

            if (!Cards.ContainsKey(card))
                Record(18903, 0x01, reader, card);
            else if (Registered(18905))
                Send(18905, Message(Signature.Call, Facility.ID_CONTROL, Code.CHANGE_CONFIG, 0, new byte[] { reader, ++requestId }.Concat(BitConverter.GetBytes(card)).ToArray()));
            else
                Record(18903, 0x11, reader, card);
        }

        private static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        private void Log(ConcurrentQueue<string> lines, string line)
        {
            lines.Enqueue(line);
            Console.WriteLine(line);
        }

        private static string Line(int port, string arrow, ControllerMessage message)
        {
            return (port + " " + arrow + " " + message.Signature + " " + message.Facility + " " + message.Code + " " + Convert.ToHexString(message.Data.ToArray())).TrimEnd();
        }

        public static ControllerMessage Message(Signature signature, Facility facility, Code code, int sessionId, params byte[] data)
        {
            ControllerMessage message = new ControllerMessage();
            message.Signature = signature;
            message.Facility = facility;
            message.Code = code;
            message.SessionId = sessionId;
            foreach (byte b in data) message.Data.Add(b);
            return message;
        }

        private void AnswerDiscovery()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] request = udp.Receive(ref from);
                    Log(Received, "18900 <- " + Convert.ToHexString(request));
                    if (request.Length < 3 || request[0] != (byte)Signature.Call || request[1] != (byte)Facility.UDP || request[2] != (byte)Code.REQUEST_CONFIG)
                        continue;

                    ProtocolUDP.Ctrl_REQUEST_CONFIG answer = new ProtocolUDP.Ctrl_REQUEST_CONFIG();
                    answer.sig = Signature.Return;
                    answer.IP = ip;
                    answer.NetMask = IPAddress.Parse("255.255.255.0");
                    answer.MAC = MAC;
                    answer.VelvivikModelType = ModelType.CTL04_Turnstile2018;
                    answer.ReaderCount = 2;
                    byte[] bytes = answer.ToByte();
                    udp.Send(bytes, bytes.Length, from);
                    Log(Sent, "18900 -> " + Convert.ToHexString(bytes));
                }
            }
            catch (Exception) { }
        }

        private void Serve(int port)
        {
            try
            {
                while (true)
                {
                    Socket pc = listeners[port - FirstPort].AcceptSocket();
                    registered[port - FirstPort] = false;
                    pcs[port - FirstPort] = pc;
                    try
                    {
                        NetworkStream stream = new NetworkStream(pc);
                        while (true)
                        {
                            byte[] head = new byte[16];
                            stream.ReadExactly(head);
                            byte[] data = new byte[head[6] + (head[7] << 8)];
                            stream.ReadExactly(data);
                            ControllerMessage message = new ControllerMessage();
                            message.PutMessageBuffer(head.Take(6).Concat(head.Skip(8).Take(2)).Concat(data).ToArray());
                            Log(Received, Line(port, "<-", message));
                            if (message.Signature == Signature.Call)
                                Answer(port, message);
                            else if (port == 18905 && message.Code == Code.CHANGE_CONFIG)
                                Record(18903, (byte)(message.Data[2] == 1 ? 0x11 : 0x08), message.Data[0], BitConverter.ToInt64(message.Data.ToArray(), 3));
                        }
                    }
                    catch (Exception) { }
                    pcs[port - FirstPort] = null;
                    pc.Close();
                }
            }
            catch (Exception) { }
        }

        private void Answer(int port, ControllerMessage call)
        {
            byte[] data = new byte[] { 0 };
            if (port == 18904 || port == 18905)
            {
                registered[port - FirstPort] = true;
                if (port == 18905 && cardsToPresent.Length > 0)
                    Run(PresentCards);
            }
            else if (call.Facility == Facility.CONTROL && call.Code == Code.REQUEST_CONFIG && call.Data[0] != 1 && call.Data[0] != 2)
            {
                data[0] = 3;
            }
            else if (call.Facility == Facility.UDP && (call.Code == Code.CNFG_ADD_IDENTIFIER || call.Code == Code.CNFG_DEL_IDENTIFIER))
            {
                // old layout: a leading 1, then the card (9 or 17 bytes); 2018 layout: the card first (8 or 128 bytes)
                Int64 card = BitConverter.ToInt64(call.Data.ToArray(), call.Data.Count % 8 == 1 ? 1 : 0);
                if (call.Code == Code.CNFG_ADD_IDENTIFIER)
                    Cards[card] = true;
                else
                    Cards.TryRemove(card, out _);
            }
            else if (call.Facility == Facility.DIAGNOSTIC && call.Code == Code.SET_FACTORY_CONFIG && call.Data[0] == 0x20)
            {
                byte[] version = FirmwareVersion.Split('.').Select(byte.Parse).Reverse().ToArray();
                data = new byte[] { 0, 0, 0x20 }.Concat(version).ToArray();
            }
            Send(port, Message(Signature.Return, call.Facility, call.Code, call.SessionId, data));

            if (port == 18902 && call.Facility == Facility.CONTROL && call.Code == Code.CHANGE_CONFIG)
                Record(18906, (byte)(call.Data[1] == 1 ? 0x75 : 0x76), call.Data[0], 0);
        }

        private void PresentCards()
        {
            foreach (Int64 card in cardsToPresent)
            {
                Thread.Sleep(2000);
                Present(card, 1);
            }
        }

        /// <summary>
        /// One journal record, 2018 layout, dated now: registration on 18903, monitoring on 18906.
        /// </summary>
        private void Record(int port, byte code, byte reader, Int64 card)
        {
            DateTime now = DateTime.Now;
            int year = now.Year % 100;
            byte[] record = new byte[16];
            record[1] = code;
            record[2] = (byte)((now.Second << 2) | (now.Minute >> 4));
            record[3] = (byte)(((now.Minute & 0x0F) << 4) | (now.Hour >> 1));
            record[4] = (byte)(((now.Hour & 1) << 7) | (now.Day << 2) | (now.Month >> 2));
            record[5] = (byte)(((now.Month & 3) << 6) | (year >> 1));
            record[6] = (byte)((year & 1) << 7);
            record[7] = (byte)(reader == 1 ? 0x40 : 0x80);
            BitConverter.GetBytes(card).CopyTo(record, 8);
            Send(port, Message(Signature.Call, Facility.DATA, port == 18903 ? Code.REQUEST_CONFIG : Code.CHANGE_CONFIG, 0, record));
        }

        private void Send(int port, ControllerMessage message)
        {
            Socket pc = pcs[port - FirstPort];
            if (pc == null) return;
            lock (pc)
            {
                try
                {
                    pc.Send(message.GetMessageBuffer());
                    Log(Sent, Line(port, "->", message));
                }
                catch (Exception) { }
            }
        }
    }
}
