/*
 * Wraps one IPv4 UDP socket bound to a local endpoint, with a default target for Write. Read turns
 * a receive timeout into TimeoutException, which callers use to end a loop of replies; Dispose
 * closes the socket so using blocks release it.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace DemoVelviVikCTL04_KT02 {

    public class SocketUDP : IDisposable {

        public Socket FSocket;
        public IPEndPoint RemoteEndPoint;

        public const ushort UDP1 = 18900;

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="local">IPv4 локальный хост порт</param>
        /// <param name="target">IPv4 удаленный хост порт</param>
        public SocketUDP(EndPoint local, EndPoint target) {
            // Broadcast must be enabled to send to IPAddress.Broadcast, and ExclusiveAddressUse
            // can only be changed before Bind.
            FSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            FSocket.EnableBroadcast = true;
            FSocket.MulticastLoopback = false;
            FSocket.ExclusiveAddressUse = false;
            try {
                FSocket.Bind(local);
            } catch {
                // The socket is closed before rethrowing, so a failed bind leaves no open handle.
                FSocket.Close();
                throw;
            }
            // A target that is not an IPEndPoint leaves this null, and Write then uses Send.
            RemoteEndPoint = target as IPEndPoint;
        }

        /// <summary>
        /// Закрывает, совсем.
        /// </summary>
        public void Close() {
            if (FSocket != null) {
                FSocket.Close();
                FSocket = null;
            }
        }

        /// <summary>
        /// Диспоузер.
        /// </summary>
        public void Dispose() {
            this.Close();
        }

        /// <summary>
        /// Читать из сокета
        /// </summary>
        /// <param name="ABuffer">Буфер</param>
        public void Read(Byte[] ABuffer) {
            try {
                // Timeouts come from ReceiveTimeout; any other SocketException is caught and
                // ignored, and the caller gets the buffer as it stands.
                FSocket.Receive(ABuffer);
            } catch (SocketException e) {
                if (e.SocketErrorCode == SocketError.TimedOut) {
                    throw new TimeoutException();
                }
            }
        }

        /// <summary>
        /// Писать в сокет
        /// </summary>
        /// <param name="ABuffer">Буфер</param>
        public void Write(Byte[] ABuffer) {
            if (RemoteEndPoint == null) {
                FSocket.Send(ABuffer);
            } else {
                FSocket.SendTo(ABuffer, ABuffer.Length, SocketFlags.None, RemoteEndPoint);
            }
        }

        /// <summary>
        /// Таймаут чтения.
        /// </summary>
        public int TimeoutRead {
            get {
                // Milliseconds; zero lets Read block until a datagram arrives.
                return FSocket.ReceiveTimeout;
            }
            set {
                FSocket.ReceiveTimeout = value;
            }
        }

        /// <summary>
        /// Таймаут писания.
        /// </summary>
        public int TimeoutWrite {
            get {
                return FSocket.SendTimeout;
            }
            set {
                FSocket.SendTimeout = value;
            }
        }

    }
}
