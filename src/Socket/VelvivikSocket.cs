/*
 * Keeps one asynchronous IPv4 TCP connection to a controller, cuts the received byte stream into
 * framed messages and passes each to OnReceiveMessage. Connect starts BeginConnect,
 * ConnectCallback finishes it, and OnConnect arms the first BeginReceive. Each ReadCallback then
 * copies the received bytes, runs ParseReceive and arms the next receive. Bytes of an incomplete
 * frame stay in _ReceivedMessageData between reads. Connect, Disconnect, SendMessage and both
 * callbacks all hold a single Mutex, so parsing, sends and socket replacement do not interleave
 * across threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;

namespace DemoVelviVikCTL04_KT02 {

    /// <summary>
    /// Status carried by SocketConnect and SocketDisconnect: a SocketError code plus readable text;
    /// the constructors that take no code report SocketError.Fault.
    /// </summary>
    public class SocketStatusEventArgs : EventArgs {
        public readonly SocketError error;
        public readonly string text;

        /// <summary>
        /// The text comes from a SocketException built from the code, which supplies the system's
        /// message for that error.
        /// </summary>
        public SocketStatusEventArgs(SocketError error) {
            this.error = error;
            SocketException se = new SocketException((int)error);
            this.text = se.Message;
        }

        public SocketStatusEventArgs(string text) {
            this.error = SocketError.Fault;
            this.text = text;
        }

        public SocketStatusEventArgs(SocketException e) {
            this.error = e.SocketErrorCode;
            this.text = e.Message;
        }

        public SocketStatusEventArgs(Exception e) {
            this.error = SocketError.Fault;
            this.text = e.Message;
        }
    }

    public abstract class VelvivikSocket {

        /// <summary>
        /// Current TCP socket, or null when none is open; Disconnect and the failure paths of both
        /// callbacks set it to null, and Connect creates a new one only when it is null.
        /// </summary>
        public Socket FSocket;

        public event SocketStatusEventHandler SocketConnect;
        public event SocketStatusEventHandler SocketDisconnect;

        /// <summary>
        /// One BeginReceive takes at most this many bytes; longer frames are assembled from several
        /// reads in ParseReceive.
        /// </summary>
        private const int BUFFER_SIZE = 1024;

        /// <summary>
        /// Mutex is reentrant for its owning thread, so OnConnect and receive handlers can run
        /// while a callback already holds it.
        /// </summary>
        private Mutex mux = new Mutex();

        /// <summary>
        /// Receive buffer shared by every BeginReceive; ReadCallback copies each result out before
        /// arming the next read over it.
        /// </summary>
        private byte[] buffer = new byte[BUFFER_SIZE];
        /// <summary>
        /// Logical size of the frame being parsed, 8 header bytes plus the data length from the
        /// header; zero means no header has been read yet.
        /// </summary>
        private int _ReceiverMessageSize = 0;
        /// <summary>
        /// Bytes received but not yet consumed by a complete frame; each new read is appended after
        /// them.
        /// </summary>
        private List<byte> _ReceivedMessageData = new List<byte>();

        /// <summary>
        /// Null selects plaintext parsing in ParseReceive; otherwise frames are AES-decrypted with
        /// this key, which is also copied onto each ControllerMessage.
        /// </summary>
        public byte[] aCryptKey = null;
        private AesCryptoServiceProvider aesProvider;
        /// <summary>
        /// Built from aCryptKey on the first encrypted frame and then kept, so a later change of
        /// aCryptKey reaches new messages but not this decryptor.
        /// </summary>
        private ICryptoTransform cryptoDecryptor = null;

        /// <summary>
        /// ECB without padding decrypts each 16-byte block on its own, which lets ParseReceive
        /// decrypt the 16-byte header before it knows the body length.
        /// </summary>
        public VelvivikSocket() {
            aesProvider = new AesCryptoServiceProvider();
            aesProvider.Mode = CipherMode.ECB;
            aesProvider.KeySize = 128;
            aesProvider.Padding = PaddingMode.None;
        }

        /// <summary>
        /// Runs from ConnectCallback after EndConnect succeeds, with the mutex held; a failure
        /// while arming the first read is reported through SocketDisconnect instead of
        /// SocketConnect.
        /// </summary>
        protected void OnConnect() {
            try {
                if (FSocket == null) { return; }

                // These 1000 ms timeouts govern synchronous calls such as Send in SendMessage; the
                // asynchronous receive is not bound by them.
                FSocket.SendTimeout = 1000;
                FSocket.ReceiveTimeout = 1000;

                // The socket is passed as state so ReadCallback can tell a completion of this
                // socket from one of a socket replaced or closed since.
                FSocket.BeginReceive(buffer, 0, BUFFER_SIZE, SocketFlags.None, ReadCallback, FSocket);

                if (SocketConnect != null) {
                    SocketConnect(this, new SocketStatusEventArgs(SocketError.Success));
                }
            } catch (SocketException ex) {
                if (SocketDisconnect != null) {
                    SocketDisconnect(this, new SocketStatusEventArgs(ex));
                }
            } catch (Exception ex) {
                if (SocketDisconnect != null) {
                    SocketDisconnect(this, new SocketStatusEventArgs(ex));
                }
            }
        }

        protected void OnDisconnect(SocketError error) {
            if (SocketDisconnect != null) {
                SocketDisconnect(this, new SocketStatusEventArgs(error));
            }
        }

        /// <summary>
        /// Called once per complete frame from ParseReceive, on the receive callback thread with
        /// the mutex held; the base does nothing.
        /// </summary>
        protected virtual void OnReceiveMessage(ControllerMessage message) { }

        /// <summary>
        /// Returns false without sending when no connected socket exists, and also when Send
        /// reports anything but Success or any exception occurs.
        /// </summary>
        public bool SendMessage(ControllerMessage message) {
            mux.WaitOne();
            SocketError error = SocketError.SocketError;
            try {
                if (FSocket == null) { return false; }
                if (!FSocket.Connected) { return false; }

                // This local array shadows the receive buffer field, which stays untouched.
                byte[] buffer = message.GetMessageBuffer();
                FSocket.Send(buffer, 0, buffer.Length, SocketFlags.None, out error);
               
                return error == SocketError.Success;
            } catch {
                return false;
            } finally {
                mux.ReleaseMutex();
            }
        }

        /// <summary>
        /// True means only that BeginConnect was started; the outcome arrives later through
        /// SocketConnect or SocketDisconnect. An existing socket object is reused.
        /// </summary>
        public bool Connect(string AIPAddress, Int32 APort) {
            try {
                mux.WaitOne();
                try {
                    if (FSocket == null) {
                        FSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    }
                    // Leftover bytes of an earlier connection would otherwise be taken as the
                    // start of the first frame.
                    _ReceivedMessageData.Clear();
                    FSocket.BeginConnect(AIPAddress, APort, ConnectCallback, 0);
                    return true;
                } catch (Exception ex) {
                    Trace.WriteLine(ex.ToString());
                    return false;
                }
            } finally {
                mux.ReleaseMutex();
            }
        }

        /// <summary>
        /// Raises no event itself; closing the socket completes the pending receive, and
        /// ReadCallback, finding FSocket null, raises SocketDisconnect with SocketError.Success.
        /// </summary>
        public void Disconnect() {
            try {
                mux.WaitOne();
                if (FSocket != null) {
                    if (FSocket.Connected) {
                        FSocket.Shutdown(SocketShutdown.Both);
                    }
                    FSocket.Close();
                }
            } catch {
            } finally {
                // Cleared even if Shutdown or Close throws, so the next Connect builds a fresh
                // socket.
                FSocket = null;
                mux.ReleaseMutex();
            }
        }

        public Socket GetBaseSocket(){
            return FSocket;
        }
		
        
        #region Service functions
        /// <summary>
        /// Completes BeginConnect; a null FSocket means Disconnect ran first, and the result is
        /// dropped without events.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar) {
            try {
                mux.WaitOne();

                if (FSocket == null) {
                    return;
                }

                try {
                    FSocket.EndConnect(ar);
                    OnConnect();
                } catch (SocketException ex) {
                    // A failed connect is reported with its error code, and the socket is closed
                    // and dropped so the next Connect starts with a new one.
                    OnDisconnect(ex.SocketErrorCode);

                    if (FSocket != null) { FSocket.Close(); }
                    FSocket = null;
                }
            } finally {
                mux.ReleaseMutex();
            }
        }

        
        /// <summary>
        /// Handles one completed receive and arms the next, so one read stays pending while the
        /// connection lives.
        /// </summary>
        private void ReadCallback(IAsyncResult ar) {
            try {
                mux.WaitOne();

                // A completion for a socket that is no longer current, including one closed by
                // Disconnect, is reported with Success and not re-armed.
                if (FSocket == null || ar.AsyncState != FSocket) {
                    OnDisconnect(SocketError.Success);
                    return;
                }

                try {
                    int count = FSocket.EndReceive(ar);
                    if (count > 0) {
                        // Copied out because buffer is reused by the next BeginReceive.
                        byte[] recv = new byte[count];
                        for (int i = 0; i < count; i++) {
                            recv[i] = buffer[i];
                        }
                        ParseReceive(recv, count, FSocket.RemoteEndPoint);

                        // A receive handler called from ParseReceive may have called Disconnect on
                        // this same thread.
                        if (FSocket == null) {
                            return;
                        }

                        FSocket.BeginReceive(buffer, 0, BUFFER_SIZE, SocketFlags.None, ReadCallback, FSocket);
                    } else {
                        // Zero bytes means the peer closed the connection; the socket is closed
                        // and dropped here without raising SocketDisconnect.
                        FSocket.Shutdown(SocketShutdown.Both);
                        FSocket.Close();
                        FSocket = null;
                    }
                } catch (SocketException ex) {
                    // The error is reported with its code before the socket is shut down, closed
                    // and dropped.
                    OnDisconnect(ex.SocketErrorCode);

                    if (FSocket != null && FSocket.Connected) {
                        FSocket.Shutdown(SocketShutdown.Both);
                    }
                    if (FSocket != null) { FSocket.Close(); }

                    FSocket = null;
                } catch (ObjectDisposedException) {
                    OnDisconnect(SocketError.Success);

                    FSocket = null;
                } catch (Exception ex) {
                    // Any other exception, including one thrown by a receive handler, ends the
                    // connection, with its message written to Trace.
                    OnDisconnect(SocketError.Success);

                    Trace.WriteLine(ex.Message);

                    FSocket = null;
                }
            } finally {
                mux.ReleaseMutex();
            }
        }


        /// <summary>
        /// A frame is a 16-byte wire header and a body; header bytes 6–7 give the body length on
        /// the wire and bytes 8–9 the data length, both little-endian. The message passed on is
        /// header bytes 0–5, bytes 8–9, then the data. Example: bytes 6–7 = 0A 00 and 8–9 = 0A 00
        /// give WireSize 16 + 10 = 26 and _ReceiverMessageSize 8 + 10 = 18, so 26 buffered bytes
        /// yield an 18-byte message.
        /// </summary>
        private void ParseReceive(byte[] ACtrlData, int size, EndPoint endpoint) {
            // the bytes not yet used by a whole message are kept, and the new ones follow them
            _ReceivedMessageData.AddRange(ACtrlData);
            // From here the whole buffered stream is parsed, and the size argument is replaced by
            // its length.
            ACtrlData = _ReceivedMessageData.ToArray();
            size = ACtrlData.Length;
            List<byte> inBuffer = new List<byte>();
            int WireSize = size;
            if (_ReceiverMessageSize == 0) {
                try {
                    if (aCryptKey == null) {
                        // Under 16 bytes the header is incomplete; the bytes stay buffered for the
                        // next read.
                        if (size < 16)
                            return; //Не станем навязывать 16 байт---но лучше бы было иметь полную инфу о сообщении.

                        for (int i = 0; i < 6; i++) {
                            inBuffer.Add(ACtrlData[i]);
                        }
                        inBuffer.Add(ACtrlData[8]);
                        inBuffer.Add(ACtrlData[9]);
                        //первые 16 - Информация о сообщении, Остальные добавляем, при наличии, в буфер.
                        for (int i = 16; i < size; i++) {
                            inBuffer.Add(ACtrlData[i]);
                        }
                        int DataSize = ((ACtrlData[9] << 8) + (ACtrlData[8]));
                        _ReceiverMessageSize = 8 + DataSize;
                        WireSize = 16 + ((ACtrlData[7] << 8) + (ACtrlData[6]));
                    } else {
                        if (size < 16)
                            return; //Не станем навязывать 16 байт---но лучше бы было иметь полную инфу о сообщении.

                        byte[] aIV = null;
                        // The first block holds the header; the rest of the buffer, which may also
                        // hold later frames, goes into cryptBody.
                        byte[] cryptStart = new byte[16]; //Crypt byte array. First block, message information, HEAD
                        byte[] cryptBody = new byte[size - 16]; //Crypt byte array. Other block, message data, BODY
                        for (int i = 0x0; i <= 0xF; i++) {
                            cryptStart[i] = ACtrlData[i];
                        }
                        if (size > 16) {
                            for (int i = 0x0; i < (size - 16); i++) {
                                cryptBody[i] = ACtrlData[i + 0x10];
                            }
                        }
                        if (cryptoDecryptor == null)
                            cryptoDecryptor = aesProvider.CreateDecryptor(aCryptKey, aIV);
                        MemoryStream myMemoryStream = new MemoryStream(cryptStart);
                        CryptoStream myCryptoStream = new CryptoStream(myMemoryStream, cryptoDecryptor, CryptoStreamMode.Read);
                        byte[] uncryptStart = new byte[cryptStart.Length];
                        myCryptoStream.Read(uncryptStart, 0, uncryptStart.Length);
                        myCryptoStream.Close();
                        myMemoryStream.Close();

                        byte[] messageHead = new byte[8];
                        for (int i = 0; i < 6; i++) {
                            messageHead[i] = uncryptStart[i];
                        }
                        messageHead[6] = uncryptStart[8];
                        messageHead[7] = uncryptStart[9];
                        // Same header layout as the plaintext branch, read from the decrypted
                        // first block.
                        int CryptLength = uncryptStart[6] + (uncryptStart[7] << 8);
                        int DataLength = uncryptStart[8] + (uncryptStart[9] << 8);
                        // Until the whole encrypted body has arrived, return and keep the buffered
                        // bytes.
                        if (size < 16 + CryptLength)
                            return;

                        // The body is decrypted as a whole and only its first DataLength bytes are
                        // kept, so DataLength must not exceed CryptLength.
                        byte[] uncryptBody = new byte[CryptLength];
                        if (CryptLength > 0)
                        {
                            MemoryStream myMemoryStream2 = new MemoryStream(cryptBody);
                            CryptoStream myCryptoStream2 = new CryptoStream(myMemoryStream2, cryptoDecryptor, CryptoStreamMode.Read);
                            byte[] uncryptBuffer = new byte[cryptBody.Length];
                            myCryptoStream2.Read(uncryptBuffer, 0, uncryptBuffer.Length);
                            myCryptoStream2.Close();
                            myMemoryStream2.Close();
                            for (int i = 0; i <= (DataLength - 1); i++) {
                                uncryptBody[i] = uncryptBuffer[i];
                            }
                        }

                        byte[] uncryptMessage = new byte[8 + DataLength];
                        messageHead.CopyTo(uncryptMessage, 0);
                        if (DataLength > 0)  {
                            for (int i = 0; i <= (DataLength - 1); i++) {
                                uncryptMessage[i + 8] = uncryptBody[i];
                            }
                        }
                        for (int i = 0; i < (8 + DataLength); i++) {
                            inBuffer.Add(uncryptMessage[i]);
                        }
                        // Here inBuffer holds exactly 8 + DataLength bytes.
                        _ReceiverMessageSize = 8 + DataLength;
                        WireSize = 16 + CryptLength;
                    }
                } catch (Exception ex) {
                    // A failure while reading a header or decrypting discards every buffered byte,
                    // so parsing restarts with the next received data.
                    Trace.Write(ex.Message);
                    _ReceivedMessageData.Clear();
                    return;
                }
            }

            // A frame short of its wire size leaves _ReceivedMessageData untouched; in the example
            // above, 20 of 26 bytes wait for the next read.
            if (size < WireSize) {
                _ReceiverMessageSize = 0;
                return;
            }
            // The frame is complete, so the buffer is emptied; any bytes after it are parsed again
            // below.
            _ReceivedMessageData.Clear();
            // When fewer than _ReceiverMessageSize bytes are at hand the frame is dropped, its
            // bytes already discarded.
            if (inBuffer.Count < _ReceiverMessageSize) {
                _ReceiverMessageSize = 0;
                return;
            }

            ControllerMessage message = new ControllerMessage();
            // Each message carries the socket's key and the TCP peer it came from.
            message.aCryptKey = this.aCryptKey;
            message.remotendpoint = (IPEndPoint)endpoint;
            message.PutMessageBuffer(inBuffer.ToArray());
            inBuffer.RemoveRange(0, _ReceiverMessageSize);
            _ReceiverMessageSize = 0;
            OnReceiveMessage(message);

            // Bytes past this frame start the next one; the recursive call buffers them again, so
            // n frames in one read take n−1 nested calls.
            if (size > WireSize) {
                byte[] rest = new byte[size - WireSize];
                Array.Copy(ACtrlData, WireSize, rest, 0, rest.Length);
                ParseReceive(rest, rest.Length, endpoint);
            }
        }


        #endregion
    }
}
