/*
 * Drives one turnstile controller over several TCP connections: a main socket held directly in
 * FSocket on port 18902, plus helper socket objects for registration, indication, verification and
 * monitor traffic. Velvivik_Connect tears down any existing session, opens the main socket, sends
 * a session-start message, then opens the secondary sockets and subscribes local handlers. Those
 * handlers log incoming events and queue formatted strings in three lists, which callers drain
 * through the Velvivik_Get*Data methods. Commands are built as ControllerMessage objects and
 * written to FSocket, and incoming bytes are reassembled by ParseReceive and dispatched by
 * facility.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;

namespace DemoVelviVikCTL04_KT02
{
    /// <summary>
    /// Exposed to COM with IVB6Velvivik3 as the event source interface; one instance holds all
    /// connection state for a single controller IP.
    /// </summary>
    [System.Runtime.InteropServices.ComSourceInterfaces(typeof(IVB6Velvivik3))]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class ObjectX3
    {
        /// <summary>
        /// The helper socket objects are created once in the constructor and reused across
        /// reconnects. CommandSocket gets event handlers, but the main connection opened by Connect
        /// is FSocket, and every command message here is sent through FSocket.
        /// </summary>
        public VelvivikSocketMain CommandSocket;
        public VelvivikSocketJournal MonitoringSocket;
        public VelvivikSocketIndication IndicationSocket;
        public VelvivikSocketVerification VerificationSocket;
        /// <summary>
        /// A second VelvivikSocketJournal, separate from MonitoringSocket, connected on port 18903
        /// and wired to the registration handler.
        /// </summary>
        public VelvivikSocketJournal RegistrationSocket;

        /// <summary>
        /// Main TCP connection. It is set to null when Disconnect or ReadCallback closes it, and
        /// SendMessageToController and ReadCallback treat null as having no connection.
        /// </summary>
        public Socket FSocket;
        public string IP;
        private const int BUFFER_SIZE = 1024;
        /// <summary>
        /// Total length, 16-byte wire header plus payload, of the frame being reassembled by
        /// ParseReceive; zero means the header of the next frame has not been read yet.
        /// </summary>
        private int _ReceiverMessageSize;
        /// <summary>
        /// Flags set by the Connect* methods on success and cleared by the Disconnect* methods
        /// (connected also by ReadCallback on close); nothing probes the live sockets to refresh
        /// them.
        /// </summary>
        private bool connected;
        private bool connectedMonitor;
        private bool connectedIndication;
        private bool connectedVerification;
        private bool connectedRegistration;
        public Object Tag = null;
        /// <summary>
        /// Turnstile name copied onto every indication, verification and registration record; it
        /// stays null until Velvivik_Connect sets it.
        /// </summary>
        public string nometornello = null;
        /// <summary>
        /// Request id, reader and card of the latest verification request, stored by
        /// ShowIdentifierFromVerifySocket. The parameterless Permit and Prohibit answer from these,
        /// and before any request arrives all three are 0.
        /// </summary>
        byte FVerifyRequestID = 0;
        byte FVerifyReaderNumber = 0;
        Int64 FVerifyCard = 0;

        /// <summary>
        /// Queues of formatted event strings, appended by the obj_Evento* handlers and handed out
        /// and emptied by the matching Velvivik_Get*Data method.
        /// </summary>
        private List<string> verificationList = new List<string>();
        private List<string> registrationList = new List<string>();
        private List<string> identificationList = new List<string>();

        /// <summary>
        /// Appends one timestamped line to Velvivik.log in the user's Personal folder when
        /// enableLog is true. Every exception from building the path or writing is caught and
        /// ignored, so a logging failure never reaches the caller.
        /// </summary>
        private void Logger(String msg)
        {
            if (!enableLog)
                return;

            try
            {
                string docPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                string pathStore = docPath + "/Velvivik.log";

                // Time parts use dots, so 14:05:09 is written as 14.05.09 after the date, followed
                // by " - ", the message and a newline.
                string txt = String.Format("{0:yyyy-MM-dd HH.mm.ss}", DateTime.Now) + " - " + msg +
                Environment.NewLine;

                File.AppendAllText(pathStore, txt);
            }
            catch(Exception)
            { }
        }
        /// <summary>
        /// Keep-alive handler subscribed by Velvivik_Connect; it only logs the remote port of the
        /// SERVICE frame that triggered it.
        /// </summary>
        private void obj_KeepAlive(ControllerMessage msg)
        {
            StringBuilder strb = new StringBuilder();
            strb.Append("Keepalive Port: ");
            strb.AppendLine(msg.remotendpoint.Port.ToString());
            strb.AppendLine("");

            Logger("Keep alive: " + strb.ToString());
        }
        /// <summary>
        /// Verification handler subscribed by Velvivik_Connect. It formats the request into a
        /// tagged string and queues it for Velvivik_GetVerificationData. When
        /// enableAutoVerification is true, the default, it immediately answers the same request
        /// with Permit.
        /// </summary>
        private void obj_EventoVerification(VerificationData ver)
        {
            Logger("Verification data received...");

            String strcard = ver.card.ToString();
            String strseriale = ver.seriale;
            String strreader = ver.reader.ToString();
            String strverso = ver.verso;
            String strip = ver.ip;

            String info = "[D]:" + strcard + " [S]:" + strseriale + " [V]:" +
                strverso + " [R]:" + strreader + " [I]:" + strip;

            Logger("Verification data received: " + info);

            verificationList.Add(info);
                
            if (enableAutoVerification)
            {
                Logger("Verification data received: --> PERMIT enabled!");
                // Uses the explicit-argument overload, so the reply goes to this request even if a
                // newer one has already overwritten the stored FVerify* fields.
                Permit(ver.requestId, ver.reader, ver.card);
            }
        }
        /// <summary>
        /// Registration handler: turns a journal record into a serial-prefixed label for four known
        /// codes and queues it for Velvivik_GetRegistrationData.
        /// </summary>
        private void obj_EventoRegistration(JournalMessage jour)
        {
            Logger("Registration data received...");

            string descrizione = "";
            // Codes other than 0x01, 0x08, 0x10 and 0x11 leave descrizione empty, and that empty
            // string is still logged and queued.
            switch (jour.code)
            {
                case 0x01:
                    descrizione = "[" + jour.seriale + "]: Sconosciuta";
                    break;
                case 0x08:
                    descrizione = "[" + jour.seriale + "]: Rifiutata";
                    break;
                case 0x10:
                    descrizione = "[" + jour.seriale + "]: Mancato passaggio";
                    break;
                case 0x11:
                    descrizione = "[" + jour.seriale + "]: Passaggio";
                    break;
            }

            Logger("Registration data received: " + descrizione);

            registrationList.Add(descrizione);
        }
        /// <summary>
        /// Identification handler: builds the same tagged string as verification data and queues it
        /// for Velvivik_GetIdentificationData, without sending any reply to the controller.
        /// </summary>
        private void obj_EventoIdentification(IndicationData Indication)
        {
            Logger("Identification data received");

            String strcard = Indication.card.ToString();
            String strseriale = Indication.seriale;
            String strreader = Indication.reader.ToString();
            String strverso = Indication.verso;
            String strip = Indication.ip;

            String info = "[D]:" + strcard + " [S]:" + strseriale + " [V]:" +
                strverso + " [R]:" + strreader + " [I]:" + strip;

            identificationList.Add(info);
            Logger(info);
        }

        /// <summary>
        /// Public switches. They control automatic permits for verification requests, writing of
        /// the log file, and the choice of the *Pre2018 card layouts in Velvivik_RegisterCard and
        /// Velvivik_UnregisterCard.
        /// </summary>
        public bool enableAutoVerification = true;
        public bool enableLog = true;
        public bool useOldProtocol = true;
        /// <summary>
        /// Tries each non-loopback unicast address in the order GetNetInterfaces returns them. It
        /// returns the IP of the first controller that FindTurnstile reports for any of them, or an
        /// empty string when no address yields one.
        /// </summary>
        public string Velvivik_FindDevice()
        {
            List<IPAddress> interfaces = GetNetInterfaces();
            foreach (IPAddress ip in interfaces)
            {
                List<VelvivikController> controllers = FindTurnstile(ip);
                if (controllers.Count > 0)
                {
                    return controllers[0].IP.ToString();
                }
            }
            return "";
        }
        /// <summary>
        /// lastError starts at 0xff. Within this class it is overwritten only with nonzero first
        /// data bytes of UDP- or CONTROL-facility frames, so a later zero response does not reset
        /// it.
        /// </summary>
        public byte Velvivik_GetLastError()
        {
            return lastError;
        }
        /// <summary>
        /// Convert.ToInt64 throws FormatException or OverflowException for non-numeric or
        /// out-of-range text, and the exception reaches the caller. A null string becomes card 0.
        /// </summary>
        public bool Velvivik_RegisterCard(string cardNum)
        {
            if (useOldProtocol)
                return AddIdentifiersPre2018(Convert.ToInt64(cardNum));
            else
                return AddIdentifiers(Convert.ToInt64(cardNum));
        }
        public bool Velvivik_UnregisterCard(string cardNum)
        {
            if (useOldProtocol)
                return DeleteIdentifiersPre2018(Convert.ToInt64(cardNum));
            else
                return DeleteIdentifiers(Convert.ToInt64(cardNum));
        }

        /// <summary>
        /// Full session setup. It validates the IP text, tears down any existing main session, and
        /// opens the main socket. Only if that succeeds does it try the verification, registration
        /// and indication sockets, each independently. The return value reflects the main
        /// connection alone.
        /// </summary>
        public bool Velvivik_Connect(string IPText)
        {
            nometornello = "Velvivik";

            IPAddress address;
            if (IPAddress.TryParse(IPText, out address))
            {
                // IP holds the parsed address's standard text form, which Connect and the helper
                // sockets later use.
                IP = address.ToString();

                // Removing before adding keeps obj_KeepAlive from being subscribed twice when
                // Velvivik_Connect is called repeatedly on the same object.
                EventoKeepAlive -= new DelegatoKeepAlive(obj_KeepAlive);
                EventoKeepAlive += new DelegatoKeepAlive(obj_KeepAlive);  
            }
            else
                return false;
            
            if (IP.Length != 0)
            {
                // An existing main connection is torn down first. The event fields are cleared
                // before the sockets close, so events raised during the teardown find no
                // subscribers.
                if (Connected)
                {
                    RemoveHandlersEventoRegistration();
                    RemoveHandlersEventoVerification();
                    RemoveHandlersEventoIdetification();
                    RemoveHandlersEvento();

                    // Secondary sockets close before the main socket, mirroring
                    // Velvivik_Disconnect.
                    DisconnectRegistration();
                    DisconnectVerification();
                    DisconnectIndication();
                    DisconnectMonitor();
                    Disconnect();
                }

                bool ret = Connect();
                // OldParsing is static, so this switches every VelvivikSocketJournal instance to
                // the newer record layout in ParseJournalMessage, whether or not the main
                // connection succeeded.
                VelvivikSocketJournal.OldParsing = false;
                if (ret)
                {
                    // Each secondary connection is optional. A failure is only logged by its
                    // Connect* method, the matching handler is then not subscribed, and ret is
                    // unaffected.
                    if (ConnectVerification())
                    {
                        EventoVerification -= new DelegatoEventoVerification(obj_EventoVerification);
                        EventoVerification += new DelegatoEventoVerification(obj_EventoVerification);       
                    }

                    if (ConnectRegistration())
                    {
                        EventoRegistration -= new DelegatoEventoRegistration(obj_EventoRegistration);
                        EventoRegistration += new DelegatoEventoRegistration(obj_EventoRegistration);       
                    }

                    if (ConnectIndication())
                    {
                        EventoIdentification -= new DelegatoEventoIdentification(obj_EventoIdentification);
                        EventoIdentification += new DelegatoEventoIdentification(obj_EventoIdentification);
                    }

                    
                }

                return ret;
            }

            return false;
        }
        /// <summary>
        /// When Connected is false nothing is closed and false is returned. Otherwise handlers are
        /// cleared, the four secondary sockets are closed, and the main socket's Disconnect result
        /// is returned.
        /// </summary>
        public bool Velvivik_Disconnect()
        {
            if (Connected)
            {            
                RemoveHandlersEventoRegistration();
                RemoveHandlersEventoVerification();
                RemoveHandlersEventoIdetification();
                RemoveHandlersEvento();

                DisconnectRegistration();
                DisconnectVerification();
                DisconnectIndication();
                DisconnectMonitor();
                     
                return Disconnect();
            }             
            return false;
        }
        public bool Velvivik_IsRegistrationMonitorConnected()
        {
            return connectedRegistration;
        }
        public bool Velvivik_IsVerificationMonitorConnected()
        {
            return connectedVerification;
        }
        /// <summary>
        /// nPort 1 and 2 select a single side, and any other value, including 0, blocks both. True
        /// only means Connected was set when the messages were attempted; send failures are logged,
        /// not returned.
        /// </summary>
        public bool Velvivik_Lock(int nPort)
        {
            if (Connected)
            {
                switch (nPort)
                {
                    case 1:
                        BlockLeft();
                        break;
                    case 2:
                        BlockRight();
                        break;
                    default:
                        Block();
                        break;
                }
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same port selection as Velvivik_Lock. Side 1 uses LeftTime and side 2 uses RightTime,
        /// while any other value opens both with the fixed duration byte 8 in Unlock.
        /// </summary>
        public bool Velvivik_Unlock(int nPort)
        {
            if (Connected)
            {
                switch (nPort)
                {
                    case 1:
                        UnlockLeft();
                        break;
                    case 2:
                        UnlockRight();
                        break;
                    default:
                        Unlock();
                        break;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the queued identification strings into a new array, logs each, then clears the
        /// queue, so each item is returned by only one call. An empty queue yields a zero-length
        /// array, not null.
        /// </summary>
        public string[] Velvivik_GetIdentificationData()
        {
            string[] resarr = new string[identificationList.Count];
            int index = 0;
            foreach (string s in identificationList)
            {
                resarr[index] = s;
                Logger( " --> data: " + resarr[index]);
                index++;
            }

            if (resarr.Length != 0)
            {
                Logger("Get identification data: " + identificationList.Count + " items");
            }

            identificationList.Clear();


            return resarr;
        }
        /// <summary>
        /// Same copy-log-clear pattern as Velvivik_GetIdentificationData, for the registration
        /// labels queued by obj_EventoRegistration.
        /// </summary>
        public string[] Velvivik_GetRegistrationData()
        {
            string[] resarr = new string[registrationList.Count];
            int index = 0;
            foreach (string s in registrationList)
            {
                resarr[index] = s;
                Logger(" --> data: " + resarr[index]);
                index++;
            }

            if (resarr.Length != 0)
            {
                Logger("Get registration data: " + registrationList.Count + " items");
            }

            registrationList.Clear();
            return resarr;
        }
        /// <summary>
        /// Same copy-log-clear pattern for the verification strings queued by
        /// obj_EventoVerification.
        /// </summary>
        public string[] Velvivik_GetVerificationData()
        {
            string[] resarr = new string[verificationList.Count];
            int index = 0;
            foreach (string s in verificationList)
            {
                resarr[index] = s;
                Logger(" --> data: " + resarr[index]);
                index++;
            }

            if (resarr.Length != 0)
            {
                Logger("Get verification data: " + verificationList.Count + " items");
            }

            verificationList.Clear();
            return resarr;
        }

        /// <summary>
        /// These properties report the flags left by the last Connect* or Disconnect* call, not the
        /// live socket state.
        /// </summary>
        public bool Connected
        {
            get { return connected; }
        }
        public bool ConnectedMonitor
        {
            get { return connectedMonitor; }
        }
        public bool ConnectedIndication
        {
            get { return connectedIndication; }
        }
        public bool ConnectedVerification
        {
            get { return connectedVerification; }
        }
        public bool ConnectedRegistration
        {
            get { return connectedRegistration; }
        }

        /// <summary>
        /// Fixed session id stamped on every outgoing message. GetMessageBuffer XORs it with
        /// facility and code to form the header's command word, e.g. 200 ^ 0x0102 = 0x01CA.
        /// </summary>
        int SessionID = 200;
        /// <summary>
        /// Shared receive buffer for FSocket. ReadCallback copies the received bytes out before
        /// re-arming BeginReceive on the same array.
        /// </summary>
        byte[] buffer = new byte[BUFFER_SIZE];
        /// <summary>
        /// Per-side duration bytes sent as the third data byte by UnlockLeft/BlockLeft and
        /// UnlockRight/BlockRight.
        /// </summary>
        public byte LeftTime = 8;
        public byte RightTime = 8;
        public byte lastError = 0xff;
        string firmwareVersion = "";
        /// <summary>
        /// Reset by ReadFirmwareVersion before sending and set by OnReceiveDiagnosticMessage when
        /// the reply arrives, which releases the waiting call.
        /// </summary>
        ManualResetEvent firmwareReceived = new ManualResetEvent(false);
        /// <summary>
        /// Byte accumulator for ParseReceive. Bytes of a frame that has not fully arrived stay here
        /// between reads.
        /// </summary>
        List<byte> _ReceivedMessageData = new List<byte>();
        /// <summary>
        /// Direction labels: reader 1 gets lettore1As and every other reader number gets lettore2As
        /// on indication, verification and registration records.
        /// </summary>
        public string lettore1As = "IN";
        public string lettore2As = "OUT";
        /// <summary>
        /// Creates all five helper sockets and wires their events to this object without opening
        /// any connection, so one instance can be connected, disconnected and reconnected.
        /// </summary>
        public ObjectX3()
        {
            CommandSocket = new VelvivikSocketMain();
            CommandSocket.SocketConnect += new SocketStatusEventHandler(OnSocketMainConnect);
            CommandSocket.SocketMainReceive += new SocketMainReceiveEventHandler(OnSocketMainReceive);
            CommandSocket.SocketDisconnect += new SocketStatusEventHandler(OnSocketMainDisconnect);

            MonitoringSocket = new VelvivikSocketJournal();
            MonitoringSocket.SocketJournalReceive += new SocketJournalReceiveEventHandler(OnSocketMonitorReceive);

            IndicationSocket = new VelvivikSocketIndication();
            IndicationSocket.SocketConnect += new SocketStatusEventHandler(OnIndicationSocketConnect);
            // Both indication and verification sockets send their registration message from their
            // SocketConnect handler, so each reconnect repeats it.
            IndicationSocket.SocketIndicationReceive += new SocketReceiveIndicationEventHandler(IndicationSocket_SocketIndicationReceive);

            VerificationSocket = new VelvivikSocketVerification();
            VerificationSocket.SocketConnect += new SocketStatusEventHandler(VerificationSocket_SocketConnect);
            VerificationSocket.SocketVerificationReceive += new SocketReceiveVerificationEventHandler(VerificationSocket_SocketVerificationReceive);

            RegistrationSocket = new VelvivikSocketJournal();
            RegistrationSocket.SocketJournalReceive += new SocketJournalReceiveEventHandler(RegistrationSocket_SocketJournalReceive);
        }
        #region SocketManager
        /// <summary>
        /// Status callbacks of CommandSocket are subscribed but have empty bodies.
        /// </summary>
        void OnSocketMainConnect(object sender, SocketStatusEventArgs e)
        {
        }
        void SocketMainConnect(object obj)
        {
        }
        void OnSocketMainDisconnect(object sender, SocketStatusEventArgs e)
        {
        }
        void SocketMainDisconnect(object obj)
        {   
        }
        /// <summary>
        /// CommandSocket receive path. Exceptions are caught and written to Trace so they do not
        /// propagate back into the socket's event raiser.
        /// </summary>
        void OnSocketMainReceive(object sender, SocketMainReceiveEventArgs e)
        {
            try
            {
                OnReceiveMessageFromController(e.message);
            }
            catch (Exception ex)
            {
                Trace.Write(ex.Message);
            }
        }
        /// <summary>
        /// Common entry point for parsed main-connection frames, reached from CommandSocket events
        /// and from ParseReceive through OnReceiveMessage. Null messages are skipped, and handler
        /// exceptions go to Trace.
        /// </summary>
        void OnReceiveMessageFromController(ControllerMessage message)
        {
            try
            {
                if (message != null)
                {
                    OnReceiveFromController(message);
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex.Message);
            }
        }
        #endregion
        #region Socket_Monitor
        /// <summary>
        /// Subscribed in the constructor and again in RipristinaMonitor; the body is empty, so
        /// monitor frames are not processed here.
        /// </summary>
        public void OnSocketMonitorReceive(object sender, ReceiveJournalEventArgs e)
        {
        }
        #endregion


        #region Eventi
        [Obsolete("Evento is obsolete, use EventoIdentification and EventoVerification")]
        public event DelegatoEvento Evento = null;
        public event DelegatoEventoIdentification EventoIdentification = null;

        void IndicationSocket_SocketIndicationReceive(object sender, ReceiveIndicationEventArgs e)
        {
            ShowIdentifierFromIdentitySocket(e);
        }

        /// <summary>
        /// Stamps the turnstile name, both direction labels, the reader number as text and the
        /// chosen direction on the indication, then raises EventoIdentification if it has
        /// subscribers.
        /// </summary>
        void ShowIdentifierFromIdentitySocket(ReceiveIndicationEventArgs IdentityInfo)
        {          
            IndicationData i = IdentityInfo.indication;
            i.nometornello = this.nometornello;
            i.lettore1As = this.lettore1As;
            i.lettore2As = this.lettore2As;
            i.lettore = IdentityInfo.indication.reader.ToString();
            // Reader 1 maps to lettore1As; any other reader value, including 0, maps to
            // lettore2As.
            if (i.reader == 1)
            {
                i.verso = lettore1As;
            }
            else
            {
                i.verso = lettore2As;

            }

            if (EventoIdentification != null)
            {
                EventoIdentification(IdentityInfo.indication);
            }
        }       
        #endregion
        #region Socket_Verify

        public event DelegatoEventoVerification EventoVerification = null;

        void VerificationSocket_SocketVerificationReceive(object sender, ReceiveVerificationEventArgs e)
        {
            ShowIdentifierFromVerifySocket(e);
        }
        /// <summary>
        /// Stores the request id, reader and card so the parameterless Permit or Prohibit can
        /// answer the latest request. A newer request overwrites them. The record is then labelled
        /// and EventoVerification is raised.
        /// </summary>
        void ShowIdentifierFromVerifySocket(ReceiveVerificationEventArgs VerifyInfo)
        { 
            FVerifyRequestID = VerifyInfo.verification.requestId;
            FVerifyReaderNumber = VerifyInfo.verification.reader;
            FVerifyCard = VerifyInfo.verification.card;

            VerifyInfo.verification.nometornello = this.nometornello;
            VerifyInfo.verification.lettore1As = this.lettore1As;
            VerifyInfo.verification.lettore2As = this.lettore2As;
            if (VerifyInfo.verification.reader == 1)
            {
                VerifyInfo.verification.verso = lettore1As;
            }
            else
            {
                VerifyInfo.verification.verso = lettore2As;

            }

            if (EventoVerification != null)
            {
                EventoVerification(VerifyInfo.verification);
            }
        }
        #endregion

        #region Socket_Registration
        public event DelegatoEventoRegistration EventoRegistration = null; 
        void RegistrationSocket_SocketJournalReceive(object sender, ReceiveJournalEventArgs e)
        {
            AddRegEvent(e);
        }
        /// <summary>
        /// Labels a record from RegistrationSocket before raising EventoRegistration. lettore was
        /// set by ParseJournalMessage to "1" when byte 7 is 0x40 and "2" otherwise.
        /// </summary>
        void AddRegEvent(ReceiveJournalEventArgs RegEvent)
        {
            RegEvent.message.lettore1As = this.lettore1As;
            RegEvent.message.lettore2As = this.lettore2As;
            RegEvent.message.nometornello = this.nometornello;
            if (RegEvent.message.lettore == "1")
            {
                RegEvent.message.verso = lettore1As;
            }
            else
            {
                RegEvent.message.verso = lettore2As;

            }

            if (EventoRegistration != null)
            {
                EventoRegistration(RegEvent.message);
            }
        }
        #endregion

        public event DelegatoKeepAlive EventoKeepAlive = null;

        /// <summary>
        /// Answers the stored latest verification request with a permit over VerificationSocket.
        /// The payload is reader, request id, decision byte 1, then the card as 8 little-endian
        /// bytes: 11 bytes, which GetMessageBuffer pads to 16.
        /// </summary>
        public void Permit()
        {
            if (VerificationSocket != null)
            {

                ControllerMessage message = new ControllerMessage();
                message.SessionId = SessionID;
                message.Signature = Signature.Return;
                message.Facility = Facility.ID_CONTROL;
                message.Code = Code.CHANGE_CONFIG;
                message.Data.Add(FVerifyReaderNumber);
                message.Data.Add(FVerifyRequestID);         // ID della richiesta
                message.Data.Add(1);            // permesso
                Int64 i_card = FVerifyCard;
                // Example: card 258 (0x102) is sent as 02 01 00 00 00 00 00 00, lowest byte first.
                // A negative card sends its two's-complement bytes.
                message.Data.Add((byte)(i_card & 0xff));
                message.Data.Add((byte)((i_card >> 8) & 0xff));
                message.Data.Add((byte)((i_card >> 16) & 0xff));
                message.Data.Add((byte)((i_card >> 24) & 0xff));
                message.Data.Add((byte)((i_card >> 32) & 0xff));
                message.Data.Add((byte)((i_card >> 40) & 0xff));
                message.Data.Add((byte)((i_card >> 48) & 0xff));
                message.Data.Add((byte)((i_card >> 56) & 0xff));

                VerificationSocket.SendMessage(message);
            }
        }
        /// <summary>
        /// Same permit layout as Permit(), but for an explicitly given request;
        /// obj_EventoVerification uses it when automatic verification is on.
        /// </summary>
        public void Permit(byte requestID, byte reader, Int64 card)
        {
            if (VerificationSocket != null)
            {

                ControllerMessage message = new ControllerMessage();
                message.SessionId = SessionID;
                message.Signature = Signature.Return;
                message.Facility = Facility.ID_CONTROL;
                message.Code = Code.CHANGE_CONFIG;
                message.Data.Add(reader);
                message.Data.Add(requestID);         // ID della richiesta
                message.Data.Add(1);            // permesso
                message.Data.Add((byte)(card & 0xff));
                message.Data.Add((byte)((card >> 8) & 0xff));
                message.Data.Add((byte)((card >> 16) & 0xff));
                message.Data.Add((byte)((card >> 24) & 0xff));
                message.Data.Add((byte)((card >> 32) & 0xff));
                message.Data.Add((byte)((card >> 40) & 0xff));
                message.Data.Add((byte)((card >> 48) & 0xff));
                message.Data.Add((byte)((card >> 56) & 0xff));

                VerificationSocket.SendMessage(message);
            }
        }
        /// <summary>
        /// Denial counterpart of Permit(): identical 11-byte layout with decision byte 0, for the
        /// stored latest request.
        /// </summary>
        public void Prohibit()
        {
            if (VerificationSocket != null)
            {

                ControllerMessage message = new ControllerMessage();
                message.SessionId = SessionID;
                message.Signature = Signature.Return;
                message.Facility = Facility.ID_CONTROL;
                message.Code = Code.CHANGE_CONFIG;
                message.Data.Add(FVerifyReaderNumber);
                message.Data.Add(FVerifyRequestID);         // ID della richiesta
                message.Data.Add(0);            // permesso
                Int64 i_card = FVerifyCard;
                message.Data.Add((byte)(i_card & 0xff));
                message.Data.Add((byte)((i_card >> 8) & 0xff));
                message.Data.Add((byte)((i_card >> 16) & 0xff));
                message.Data.Add((byte)((i_card >> 24) & 0xff));
                message.Data.Add((byte)((i_card >> 32) & 0xff));
                message.Data.Add((byte)((i_card >> 40) & 0xff));
                message.Data.Add((byte)((i_card >> 48) & 0xff));
                message.Data.Add((byte)((i_card >> 56) & 0xff));

                VerificationSocket.SendMessage(message);
            }
        }
        /// <summary>
        /// Denial for an explicitly given request, same layout with decision byte 0.
        /// </summary>
        public void Prohibit(byte requestID, byte reader, Int64 card)
        {
            if (VerificationSocket != null)
            {

                ControllerMessage message = new ControllerMessage();
                message.SessionId = SessionID;
                message.Signature = Signature.Return;
                message.Facility = Facility.ID_CONTROL;
                message.Code = Code.CHANGE_CONFIG;
                message.Data.Add(reader);
                message.Data.Add(requestID);         // ID della richiesta
                message.Data.Add(0);            // permesso
                message.Data.Add((byte)(card & 0xff));
                message.Data.Add((byte)((card >> 8) & 0xff));
                message.Data.Add((byte)((card >> 16) & 0xff));
                message.Data.Add((byte)((card >> 24) & 0xff));
                message.Data.Add((byte)((card >> 32) & 0xff));
                message.Data.Add((byte)((card >> 40) & 0xff));
                message.Data.Add((byte)((card >> 48) & 0xff));
                message.Data.Add((byte)((card >> 56) & 0xff));

                VerificationSocket.SendMessage(message);
            }
        }


        /// <summary>
        /// Runs on every connect of the verification socket, so the registration message below is
        /// sent again after each reconnect.
        /// </summary>
        void VerificationSocket_SocketConnect(object sender, SocketStatusEventArgs e)
        {
            RegisterVerification();
        }
        /// <summary>
        /// Sends a fixed 96-byte ID_CONTROL/REQUEST_CONFIG payload on VerificationSocket: 14
        /// configured bytes, then 48 and 34 zero bytes. 96 is a multiple of 16, so no padding is
        /// added, and aCryptKey is cleared before sending.
        /// </summary>
        void RegisterVerification()
        {

            ControllerMessage message = new ControllerMessage();
            message.SessionId = SessionID;
            message.Facility = Facility.ID_CONTROL;
            message.Code = Code.REQUEST_CONFIG;
            message.Data.Add(3);
            message.Data.Add(0);
            message.Data.Add(192);
            message.Data.Add(255);
            message.Data.Add(0);
            message.Data.Add(0);
            message.Data.Add(192);
            message.Data.Add(12);
            message.Data.Add(192);
            message.Data.Add(255);
            message.Data.Add(0);
            message.Data.Add(0);
            message.Data.Add(192);
            message.Data.Add(12);

            for (int n = 1; n <= 48; n++)
            {
                message.Data.Add(0);
            }
            for (int n = 1; n <= 34; n++)
            {
                message.Data.Add(0);
            }

            message.aCryptKey = null;
            VerificationSocket.SendMessage(message);
        }

        void OnIndicationSocketConnect(object sender, SocketStatusEventArgs e)
        {
            RegisterIdentify();
        }
        /// <summary>
        /// Sends a fixed SET_FACTORY_CONFIG payload on IndicationSocket after it connects. It is a
        /// leading 3,0 pair, the same ten-byte group twice, then 80 and 26 zeros: 128 bytes, a
        /// multiple of 16.
        /// </summary>
        void RegisterIdentify()
        {
            ControllerMessage message = new ControllerMessage();
            message.SessionId = SessionID;
            message.Facility = Facility.ID_CONTROL;
            message.Code = Code.SET_FACTORY_CONFIG;
            message.Data.Add(3);
            message.Data.Add(0);
            message.Data.Add(0);
            message.Data.Add(15);
            message.Data.Add(0);
            message.Data.Add(63);
            message.Data.Add(0);
            message.Data.Add(0);
            message.Data.Add(8);
            message.Data.Add(31);
            message.Data.Add(8);
            message.Data.Add(31);

            message.Data.Add(0);
            message.Data.Add(15);
            message.Data.Add(0);
            message.Data.Add(63);
            message.Data.Add(0);
            message.Data.Add(0);
            message.Data.Add(8);
            message.Data.Add(31);
            message.Data.Add(8);
            message.Data.Add(31);

            for (int n = 1; n <= 80; n++)
            {       
                message.Data.Add(0);
            }

            for (int n = 1; n <= 26; n++)
            {
                message.Data.Add(0);
            }
            message.aCryptKey = null;
            IndicationSocket.SendMessage(message);
        }

        /// <summary>
        /// Routes a parsed main-socket frame by facility; frames of other facilities are dropped,
        /// and the method returns true in every case.
        /// </summary>
        public bool OnReceiveFromController(ControllerMessage message)
        {
            if (message == null)
                return true;

            switch (message.Facility)
            {
                case Facility.UDP:
                    OnReceiveConfigMessage(message);
                    break;
                case Facility.CONTROL:
                    OnReceiveControlMessage(message);
                    break;
                case Facility.SERVICE:
                    OnReceiveServiceMessage(message);
                    break;
                case Facility.DIAGNOSTIC:
                    OnReceiveDiagnosticMessage(message);
                    break;
            }

            return true;
        }
        /// <summary>
        /// Records a nonzero first data byte as lastError. An empty payload makes the CData indexer
        /// throw ArgumentOutOfRangeException, which the caller's catch writes to Trace.
        /// </summary>
        private void OnReceiveConfigMessage(ControllerMessage message)
        {
            byte response = message.Data[0];
            if (response != 0)
            {
                lastError = response;
            }
        }
        private void OnReceiveControlMessage(ControllerMessage message)
        {
            byte response = message.Data[0];
            if (response != 0)
            {
                lastError = response;
            }
        }
        private void OnReceiveDiagnosticMessage(ControllerMessage message)
        {
            if (message.Code == Code.SET_FACTORY_CONFIG)
            {
                firmwareVersion = message.Data[6] + "." + message.Data[5] + "." + message.Data[4] + "." + message.Data[3];
                firmwareReceived.Set();
            }
        }
        /// <summary>
        /// Only SERVICE frames with code REQUEST_CONFIG are handled, by raising EventoKeepAlive
        /// with the frame; other codes return false.
        /// </summary>
        private bool OnReceiveServiceMessage(ControllerMessage message)
        {
            switch (message.Code)
            {
                case Code.REQUEST_CONFIG:
                    if (null != EventoKeepAlive)
                    {
                        EventoKeepAlive(message);
                    }
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Closes the main socket. It returns false when there was no socket or when closing threw,
        /// and true otherwise.
        /// </summary>
        public bool Disconnect()
        {
            if (FSocket != null)
            {

                try
                {
                    if (FSocket != null)
                    {
                        // Disconnect
                        Socket socket = FSocket;
                        // FSocket is cleared before Shutdown and Close, so the pending
                        // ReadCallback sees a null or different FSocket and ends the read loop
                        // without touching a new connection.
                        FSocket = null;
                        if (socket.Connected)
                        {
                            try
                            {
                                // Shutdown can throw SocketException on a half-broken connection;
                                // that is ignored so Close still runs.
                                socket.Shutdown(SocketShutdown.Both);
                            }
                            catch (SocketException)
                            { }
                        }
                        socket.Close();
                        connected = false;
                        Logger("Main disconnesso;IP: " + this.IP);

                        return true;
                    }
                    else
                    {
                        Logger("Main disconnesso;IP: " + this.IP);
                        return true;
                    }


                }
                catch
                {
                    Logger("Disconnect error;IP: " + this.IP);
                    return false;
                }
            }
            else
            {
                Logger("Cannot disconnect;IP: " + this.IP);
                
                return false;
            }
        }
        /// <summary>
        /// Closes the monitor socket and clears its flag. True is returned whenever the socket
        /// object exists, since the helper's Disconnect result is not inspected;
        /// DisconnectIndication, DisconnectVerification and DisconnectRegistration follow the same
        /// pattern.
        /// </summary>
        public bool DisconnectMonitor()
        {
            if (MonitoringSocket != null)
            {
                MonitoringSocket.Disconnect();
                connectedMonitor = false;


                Logger("Monitor disconnesso;IP: " + this.IP);

                return true;
            }


            Logger("Cannot disconnect monitor;IP: " + this.IP);
            return false;
        }
        public bool DisconnectIndication()
        {
            if (IndicationSocket != null)
            {
                IndicationSocket.Disconnect();
                connectedIndication = false;


                Logger("Indication disconnesso;IP: " + this.IP);

                return true;
            }

            Logger("Cannot disconnect indication;IP: " + this.IP);

            return false;
        }
        public bool DisconnectVerification()
        {
            if (VerificationSocket != null)
            {
                VerificationSocket.Disconnect();
                connectedVerification = false;


                Logger("Verification disconnect;IP: " + this.IP);

                return true;
            }
            Logger("Cannot disconnect verification;IP: " + this.IP);
            return false;
        }
        public bool DisconnectRegistration()
        {
            if (RegistrationSocket != null)
            {
                RegistrationSocket.Disconnect();
                connectedRegistration = false;


                Logger("Registration disconnesso;IP: " + this.IP);

                return true;
            }


            Logger("Cannot disconnect registration;IP: " + this.IP);

            return false;
        }

        /// <summary>
        /// Assigning null inside the class removes every subscriber of the event at once, including
        /// ones added by outside callers.
        /// </summary>
        public void RemoveHandlersEvento()
        {
            this.Evento = null;
        }

        public void RemoveHandlersEventoIdetification()
        {
            this.EventoIdentification = null;
        }
        public void RemoveHandlersEventoVerification()
        {
            this.EventoVerification = null;
        }
        public void RemoveHandlersEventoRegistration()
        {
            this.EventoRegistration = null;
        }
        /// <summary>
        /// Opens the main TCP connection synchronously and sets 2-second send and receive timeouts.
        /// It starts the asynchronous read loop and sends the session-start message, and only then
        /// marks the object connected.
        /// </summary>
        public bool Connect()
        {
            try
            {
                // Any previous socket is dropped without being closed here; Velvivik_Connect calls
                // Disconnect first when Connected is set.
                FSocket = null;
                FSocket = new Socket(
                AddressFamily.InterNetwork,
                SocketType.Stream, ProtocolType.Tcp);

                // IPAddress.Parse throws for an unparsable IP and Connect throws when the
                // connection is refused. Both land in the catch, which logs, closes the socket and
                // returns false.
                FSocket.Connect(IPAddress.Parse(IP), 18902);



                if (FSocket != null)
                {
                    FSocket.SendTimeout = 2000;
                    FSocket.ReceiveTimeout = 2000;
                    // FSocket is passed as the async state so ReadCallback can tell whether the
                    // completion belongs to the current socket. Reading is armed before the
                    // session-start message is sent.
                    FSocket.BeginReceive(this.buffer, 0, BUFFER_SIZE, System.Net.Sockets.SocketFlags.None, new AsyncCallback(ReadCallback), FSocket);

                    // SendMessageToController checks FSocket itself, not the connected flag, so
                    // the session-start message can go out before connected is set.
                    OnConnectionOK();
                    connected = true;
                    Logger("Main connesso;IP: " + this.IP);

                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger("Ecc. Main conn;IP= " + this.IP + " " + ex.ToString());
                if (FSocket != null) FSocket.Close();
            }

            return false;
        }
        /// <summary>
        /// Connects the monitor socket on port 18906. Any exception from the helper is logged and
        /// reported as false, leaving connectedMonitor unchanged. The indication (18904),
        /// verification (18905) and registration (18903) methods below follow the same pattern.
        /// </summary>
        public bool ConnectMonitor()
        {
            try
            {
                MonitoringSocket.Connect(IP, 18906);
                connectedMonitor = true;
                Logger("Monitor connesso;IP: " + this.IP);

                return true;
            }
            catch (Exception ex)
            {
                Logger("Errore connessione Monitor;IP= " + this.IP + " " + ex.ToString());
            }

            return false;
        }
        public bool ConnectIndication()
        {
            try
            {
                IndicationSocket.Connect(IP, 18904);
                connectedIndication = true;
                Logger("Indication Monitor connesso;IP: " + this.IP);

                return true;
            }
            catch (Exception ex)
            {
                Logger("Indication Errore connessione Monitor;IP= " + this.IP + " " + ex.ToString());
            }
            return false;
        }
        public bool ConnectVerification()
        {
            try
            {
                VerificationSocket.Connect(IP, 18905);
                connectedVerification = true;
                Logger("Verification Monitor connesso;IP: " + this.IP);

                return true;
            }
            catch (Exception ex)
            {
                Logger("Verification Errore connessione Monitor;IP= " + this.IP + " " + ex.ToString());
            }

            return false;
        }
        public bool ConnectRegistration()
        {
            try
            {
                RegistrationSocket.Connect(IP, 18903);
                connectedRegistration = true;
                Logger("Registration Monitor connesso;IP: " + this.IP);

                return true;
            }
            catch (Exception ex)
            {
                Logger("Registration Errore connessione Monitor;IP= " + this.IP + " " + ex.ToString());
            }


            return false;
        }

        /// <summary>
        /// Builds the session-start message. It clears the crypt keys of CommandSocket and
        /// MonitoringSocket, then sends the local time in 7 bytes followed by fixed bytes, 64 in
        /// all, in plaintext over FSocket.
        /// </summary>
        void OnConnectionOK()
        {
            CommandSocket.aCryptKey = null;
            MonitoringSocket.aCryptKey = null;

            ControllerMessage message = new ControllerMessage();
            message.SessionId = SessionID;
            message.Facility = Facility.UDP;
            message.Code = Code.CNFG_STARTS_SESSION;
            message.Data.Clear();

            DateTime dt = DateTime.Now;
            message.Data.Add((byte)dt.Second);
            message.Data.Add((byte)dt.Minute);
            message.Data.Add((byte)dt.Hour);
            //1..7
            byte dayofweek = (byte)dt.DayOfWeek;
            if (dayofweek == 0) dayofweek = 7; // (1..6 lu..sa e 7 Domenica)
            message.Data.Add(dayofweek);
            message.Data.Add((byte)dt.Day);
            message.Data.Add((byte)dt.Month);
            // Substring(2) keeps the last two digits of a four-digit year, giving the same value
            // SetDateTime computes with Year % 100.
            string year = dt.Year.ToString().Substring(2);
            message.Data.Add(Convert.ToByte(year));
            // 31 zeros, then 0,0,0,1, then 22 zeros bring the payload to 7 + 31 + 4 + 22 = 64
            // bytes, a multiple of 16, so GetMessageBuffer adds no padding.
            for (int i = 0; i < 31; i++) message.Data.Add(0);
            message.Data.Add(0);
            message.Data.Add(0);
            message.Data.Add(0);
            message.Data.Add(1);
            for (int i = 0; i < (3 + 19); i++) message.Data.Add(0);


            SendMessageToController(message);
        }

        /// <summary>
        /// Lower-case hex with no separators, e.g. {0x0A, 0xFF} gives "0aff";
        /// SendMessageToController uses it for log text.
        /// </summary>
        public static string ByteArrayToString(byte[] ba)
        {
            StringBuilder hex = new StringBuilder(ba.Length * 2);
            foreach (byte b in ba)
                hex.AppendFormat("{0:x2}", b);
            return hex.ToString();
        }


        /// <summary>
        /// Serializes the message with GetMessageBuffer and sends it synchronously on FSocket. It
        /// returns false, after logging, when there is no socket, the socket is not connected, the
        /// send reports an error, or anything throws.
        /// </summary>
        bool SendMessageToController(ControllerMessage message)
        {
            if (FSocket == null)
            {
                Logger("Cannot Send message to controller: ;IP: " + this.IP);

                return false;
            }

            // Overrides any SessionId set by the caller, so every main-socket message carries this
            // object's SessionID.
            message.SessionId = SessionID;

            SocketError err = SocketError.SocketError;
            try
            {
                if (FSocket == null)
                {
                    Logger("Cannot Send message to controller: ;IP: " + this.IP);
                    return false;
                }
                if (!FSocket.Connected)
                {
                    Logger("Cannot Send message to controller: ;IP: " + this.IP);
                    
                    return false;
                }


                byte[] buffer = message.GetMessageBuffer();

                // The log shows only the plaintext payload, not the 16-byte header or any
                // encrypted form.
                Logger("Send message to controller: " + ByteArrayToString(message.Data.ToArray()) + " " + message.Data.ToArray().Length + " bytes");

                // This Send overload reports socket failures through err instead of throwing
                // SocketException, so they are handled by the check below.
                FSocket.Send(buffer, 0, buffer.Length, SocketFlags.None, out err);
                if (err == SocketError.Success)
                {
                    Logger("Message send to controller without error");
                    return true;
                }
                else
                    Logger("Cannot Send message to controller");
                return false;
            }
            catch (Exception)
            {
                Logger("Cannot Send message to controller: " + message + ";IP: " + this.IP);
                return false;
            }
        }

        /// <summary>
        /// Opens side 1 with a CONTROL/CHANGE_CONFIG payload of reader 1, permission 1 and
        /// LeftTime. A failed send is only logged by SendMessageToController, and the trailing log
        /// line is written either way.
        /// </summary>
        public void UnlockLeft()
        {
            Logger("UnlockLeft...");

            byte permission = 1;

            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.CONTROL;
            message.Code = Code.CHANGE_CONFIG;
            message.Data.Add(1);
            message.Data.Add(permission);
            message.Data.Add(LeftTime);
            SendMessageToController(message);

            Logger("UnlockLeft... OK");
        }
        /// <summary>
        /// Side 2 counterpart of UnlockLeft, using reader byte 2 and RightTime.
        /// </summary>
        public void UnlockRight()
        {
            Logger("UnlockRight...");

            byte permission = 1;

            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.CONTROL;
            message.Code = Code.CHANGE_CONFIG;
            message.Data.Add(2);
            message.Data.Add(permission);
            message.Data.Add(RightTime);
            SendMessageToController(message);

            Logger("UnlockRight... OK");
        }


        /// <summary>
        /// Same three-byte layout as UnlockLeft with permission 0 for side 1.
        /// </summary>
        public void BlockLeft()
        {
            Logger("UnlockLeft");

            byte permission = 0;

            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.CONTROL;
            message.Code = Code.CHANGE_CONFIG;
            message.Data.Add(1);
            message.Data.Add(permission);
            message.Data.Add(LeftTime);
            SendMessageToController(message);

            Logger("UnlockLeft... OK");
        }
        /// <summary>
        /// Same layout as UnlockRight with permission 0 for side 2.
        /// </summary>
        public void BlockRight()
        {
            Logger("UnlockRight...");

            byte permission = 0;

            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.CONTROL;
            message.Code = Code.CHANGE_CONFIG;
            message.Data.Add(2);
            message.Data.Add(permission);
            message.Data.Add(RightTime);
            SendMessageToController(message);

            Logger("UnlockRight... OK");
        }

        /// <summary>
        /// Sends two messages, side 1 then side 2, both with permission 1 and the fixed duration
        /// byte 8 rather than LeftTime or RightTime. The second is sent even if the first fails.
        /// </summary>
        public void Unlock()
        {
            Logger("Unlock...");

            byte permission = 1;

            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.CONTROL;
            message.Code = Code.CHANGE_CONFIG;
            message.Data.Add(1);
            message.Data.Add(permission);
            message.Data.Add(8); //timeout 
            SendMessageToController(message);

            message = new ControllerMessage();
            message.Facility = Facility.CONTROL;
            message.Code = Code.CHANGE_CONFIG;
            message.Data.Add(2);
            message.Data.Add(permission);
            message.Data.Add(8); //timeout 
            SendMessageToController(message);

            Logger("Unlock... OK");
        }
        /// <summary>
        /// Blocks both sides with two permission-0 messages, side 1 first, each with duration byte
        /// 8.
        /// </summary>
        public void Block()
        {
            Logger("Block...");

            byte permission = 0;

            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.CONTROL;
            message.Code = Code.CHANGE_CONFIG;
            message.Data.Add(1);
            message.Data.Add(permission);
            message.Data.Add(8);
            SendMessageToController(message);

            message = new ControllerMessage();
            message.Facility = Facility.CONTROL;
            message.Code = Code.CHANGE_CONFIG;
            message.Data.Add(2);
            message.Data.Add(permission);
            message.Data.Add(8);

            SendMessageToController(message);

            Logger("Block... OK");
        }

        /// <summary>
        /// Completion callback of the main read loop. It copies the received bytes, feeds them to
        /// ParseReceive, and re-arms BeginReceive on the same buffer. A zero-byte read means the
        /// peer closed the connection, so the socket is shut down, FSocket cleared and connected
        /// reset. Every exception ends up caught, so nothing escapes to the thread pool.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            try
            {
                // After Disconnect or a reconnect, FSocket is null or a different socket, so this
                // stale completion must not call EndReceive on the current one.
                if (FSocket == null || ar.AsyncState != FSocket)
                {
                    OnDisconnect(System.Net.Sockets.SocketError.Success);
                    return;
                }

                try
                {
                    int recv = FSocket.EndReceive(ar);

                    if (recv > 0)
                    {
                        // The bytes are copied out because the same buffer is handed to the next
                        // BeginReceive.
                        byte[] data = new byte[recv];
                        string hex = "";

                        for (int i = 0; i < recv; i++)
                            data[i] = buffer[i];

                        hex = BitConverter.ToString(data);

                        ParseReceive(data, recv, FSocket.RemoteEndPoint);

                        // A handler reached through ParseReceive may have called Disconnect, which
                        // clears FSocket; re-arming would then use a null reference.
                        if (FSocket == null)
                            return;

                        Logger("Socket receive: " + recv + " bytes --> " + hex);

                        FSocket.BeginReceive(this.buffer, 0, BUFFER_SIZE, System.Net.Sockets.SocketFlags.None, new AsyncCallback(ReadCallback), FSocket);
                    }
                    else
                    {
                        FSocket.Shutdown(SocketShutdown.Both);
                        FSocket.Close();
                        FSocket = null;
                        connected = false;
                    }
                }
                catch (SocketException se)
                {
                    // On a socket error the connection is shut down and closed and connected is
                    // cleared, which ends the read loop because BeginReceive is not called again.
                    OnDisconnect(se.SocketErrorCode);

                    if ((FSocket != null) && (FSocket.Connected))
                    {
                        FSocket.Shutdown(SocketShutdown.Both);
                    }
                    if (FSocket != null) FSocket.Close();
                    connected = false;
                }
                catch (ObjectDisposedException)
                {
                    // Close from another thread disposes the socket while the receive is pending,
                    // which surfaces here and also ends the loop.
                    OnDisconnect(System.Net.Sockets.SocketError.Success);
                }
                catch (Exception e)
                {
                    OnDisconnect(System.Net.Sockets.SocketError.Success);
                    System.Diagnostics.Trace.WriteLine(e.Message);
                }
            }
            catch(Exception)
            {
                
            }
        }

        private void OnDisconnect(System.Net.Sockets.SocketError err)
        {
        }

        /// <summary>
        /// Reassembles frames from the TCP stream. It appends the new bytes, reads the payload
        /// length from header bytes 6-7 once 16 bytes are present, and waits until header plus
        /// payload are buffered. It then compacts the frame for PutMessageBuffer and dispatches it.
        /// Example: bytes 6,7 = 0x20,0x00 need 16 + 32 = 48 bytes; with 60 buffered, 48 are
        /// consumed and 12 stay for the next frame.
        /// </summary>
        private void ParseReceive(byte[] data, int size, EndPoint endpoint)
        {
            for (int i = 0; i < size; i++)
                _ReceivedMessageData.Add(data[i]);

            if (_ReceiverMessageSize == 0)
            {
                if (_ReceivedMessageData.Count < 16) return;

                // Little-endian length: low byte at index 6, high byte at index 7.
                int recv_size = (_ReceivedMessageData[7] << 8) + _ReceivedMessageData[6];
                _ReceiverMessageSize = 16 + recv_size;
            }

            if (_ReceivedMessageData.Count < _ReceiverMessageSize) return;

            ControllerMessage message = new ControllerMessage();
            // PutMessageBuffer expects an 8-byte header, so wire bytes 0-5 are kept and wire bytes
            // 8-9 become its length field. In the header GetMessageBuffer writes, bytes 6-7 are
            // the padded size used for framing here and bytes 8-9 the unpadded data size.
            List<byte> compact = _ReceivedMessageData.GetRange(0, 6);
            compact.AddRange(_ReceivedMessageData.GetRange(8, 2));
            compact.AddRange(_ReceivedMessageData.GetRange(16, _ReceiverMessageSize - 16));
            message.PutMessageBuffer(compact.ToArray());

            // Only the consumed frame is removed, and the size is reset so the next pass reads a
            // fresh header.
            _ReceivedMessageData.RemoveRange(0, _ReceiverMessageSize);
            _ReceiverMessageSize = 0;

            OnReceiveMessage(message, endpoint);

            // Leftover bytes start the next frame. The recursive call with no new data parses it
            // if complete, otherwise it returns and waits for more reads.
            if (_ReceivedMessageData.Count != 0)
                ParseReceive(null, 0, endpoint);
        }
        /// <summary>
        /// Attaches the sender's endpoint so handlers such as obj_KeepAlive can read remotendpoint;
        /// the cast relies on the TCP socket's RemoteEndPoint being an IPEndPoint.
        /// </summary>
        protected virtual void OnReceiveMessage(ControllerMessage message, System.Net.EndPoint endpoint)
        {
            message.remotendpoint = (IPEndPoint)endpoint;
            OnReceiveMessageFromController(message);
        }

        /// <summary>
        /// Reconnects the monitor socket on port 18906. Each call also adds one more
        /// OnSocketMonitorReceive subscription. Exceptions are swallowed and connectedMonitor is
        /// left unchanged.
        /// </summary>
        public void RipristinaMonitor()
        {
            if (MonitoringSocket != null)
            {
                try
                {
                    MonitoringSocket.Disconnect();
                    MonitoringSocket.Connect(IP, 18906);
                    MonitoringSocket.SocketJournalReceive += new SocketJournalReceiveEventHandler(OnSocketMonitorReceive);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Sends the given time as second, minute, hour, weekday 1-7 with Sunday as 7, day, month
        /// and two-digit year, in the same order as the session-start message, under
        /// CONTROL/CNFG_READERS.
        /// </summary>
        public void SetDateTime(DateTime dt)
        {
            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.CONTROL;
            message.Code = Code.CNFG_READERS;
            message.Data.Add((byte)dt.Second);
            message.Data.Add((byte)dt.Minute);
            message.Data.Add((byte)dt.Hour);
            message.Data.Add((byte)(dt.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)dt.DayOfWeek));
            message.Data.Add((byte)dt.Day);
            message.Data.Add((byte)dt.Month);
            message.Data.Add((byte)(dt.Year % 100));
            SendMessageToController(message);
        }


        /// <summary>
        /// Collects every unicast address, IPv4 and IPv6, of each non-loopback interface.
        /// Interfaces are not filtered by operational status.
        /// </summary>
        public List<IPAddress> GetNetInterfaces()
        {
            List<IPAddress> resArr = new List<IPAddress>();
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface ni in interfaces)
            {
                if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;

                IPInterfaceProperties ipp = ni.GetIPProperties();

                UnicastIPAddressInformationCollection coll = ipp.UnicastAddresses;
                foreach (UnicastIPAddressInformation unicast in coll)
                {
                    resArr.Add(unicast.Address);
                }
            }

            return resArr;
        }
        /// <summary>
        /// Gathers the controllers reported through the callback into a list; Velvivik_FindDevice
        /// uses only the first. The list holds whatever the callback added by the time
        /// Configurator.Find returns.
        /// </summary>
        public List<VelvivikController> FindTurnstile(IPAddress NetInterface)
        {
            List<VelvivikController> controllers = new List<VelvivikController>();
            Configurator.OnFinded callBack = delegate(VelvivikController VelvivikCtrl)
            {
                controllers.Add(VelvivikCtrl);
            };

            Configurator.Find(VelvivikControllerType.VelvivikCTL04AccessCtrl, NetInterface, callBack, true);

            return controllers;
        }

        /// <summary>
        /// Sends a DIAGNOSTIC request and blocks up to 2000 ms for the reply. It returns an empty
        /// string if the send fails or nothing arrives in time.
        /// </summary>
        public string ReadFirmwareVersion()
        {
            string s = "";

            ControllerMessage messageToSend = new ControllerMessage();
            messageToSend.Facility = Facility.DIAGNOSTIC;
            messageToSend.Code = Code.SET_FACTORY_CONFIG;
            messageToSend.Data.Add(0x20);
            messageToSend.Data.Add(0);
            messageToSend.Data.Add(0);
            messageToSend.Data.Add(0);

            // Resetting before sending keeps an earlier firmware reply from satisfying this wait.
            firmwareReceived.Reset();
            if (SendMessageToController(messageToSend) && firmwareReceived.WaitOne(2000))
            {
                s = firmwareVersion;
            }

            return s;
        }

        /// <summary>
        /// Registra le carte Velvivik
        /// </summary>
        public void AddIdentifiers(string serial_dec)
        { 
            // String overload: the bool result is dropped, and Convert.ToInt64 exceptions reach
            // the caller.
            AddIdentifiers( Convert.ToInt64(serial_dec) );
        }
        /// <summary>
        /// Newer registration layout: the card as 8 little-endian bytes, then a fixed 16-byte
        /// block, then zeros up to 128 bytes.
        /// </summary>
        public bool AddIdentifiers(Int64 serial_dec)
        {
            Logger("Register card (new protocol): " + serial_dec.ToString());

            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.UDP;
            message.Code = Code.CNFG_ADD_IDENTIFIER;
            message.Data.Add((byte)(serial_dec & 0xff));
            message.Data.Add((byte)(serial_dec >> 8 & 0xff));
            message.Data.Add((byte)(serial_dec >> 16 & 0xff));
            message.Data.Add((byte)(serial_dec >> 24 & 0xff));
            message.Data.Add((byte)(serial_dec >> 32 & 0xff));
            message.Data.Add((byte)(serial_dec >> 40 & 0xff));
            message.Data.Add((byte)(serial_dec >> 48 & 0xff));
            message.Data.Add((byte)(serial_dec >> 56 & 0xff));
            message.Data.Add(0xff);
            message.Data.Add(0xff);
            message.Data.Add(0xff);
            message.Data.Add(0xff);
            message.Data.Add(0x00);
            message.Data.Add(0x00);
            message.Data.Add(0x00);
            message.Data.Add(4);
            message.Data.Add(0);
            message.Data.Add(0);
            message.Data.Add(16);
            message.Data.Add(0);
            message.Data.Add(0);
            message.Data.Add(0);
            message.Data.Add(16);
            message.Data.Add(0);

            // 128 is a multiple of 16, so GetMessageBuffer adds no further padding.
            while (message.Data.Count < 128)
            {
                message.Data.Add(0);
            }

            return SendMessageToController(message);
        }

        /// <summary>
        /// Gestisce le carte per i terminali precedenti al 
        /// 2018 quando cambianoi il protocollo
        /// </summary>
        public bool AddIdentifiersPre2018(Int64 card)
        {
            // Older registration layout: a leading 1, the card as 8 little-endian bytes and 8 zero
            // bytes. These 17 bytes are padded to 32 on the wire.
            Logger("Register card (old protocol): " + card.ToString());


            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.UDP;
            message.Code = Code.CNFG_ADD_IDENTIFIER;
            message.Data.Add(1);
            message.Data.Add((byte)(card & 0xff));
            message.Data.Add((byte)((card >> 8) & 0xff));
            message.Data.Add((byte)((card >> 16) & 0xff));
            message.Data.Add((byte)((card >> 24) & 0xff));
            message.Data.Add((byte)((card >> 32) & 0xff));
            message.Data.Add((byte)((card >> 40) & 0xff));
            message.Data.Add((byte)((card >> 48) & 0xff));
            message.Data.Add((byte)((card >> 56) & 0xff));
            message.Data.Add(0x00);
            message.Data.Add(0x00);
            message.Data.Add(0x00);
            message.Data.Add(0x00);
            message.Data.Add(0x00);
            message.Data.Add(0x00);
            message.Data.Add(0x00);
            message.Data.Add(0x00);

            return SendMessageToController(message);
        }
        /// <summary>
        /// String overload; the bool result is dropped.
        /// </summary>
        public void AddIdentifiersPre2018(string serial_dec)
        {
            AddIdentifiersPre2018(Convert.ToInt64(serial_dec));
        }

        public void DeleteIdentifiers(string serial_dec)
        {
            DeleteIdentifiers( Convert.ToInt64(serial_dec) ); 
        }
        /// <summary>
        /// Newer removal layout sends only the 8 little-endian card bytes, padded to 16 on the
        /// wire.
        /// </summary>
        public bool DeleteIdentifiers(Int64 serial_dec)
        {
            Logger("Un-Register card (new protocol): " + serial_dec.ToString());

            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.UDP;
            message.Code = Code.CNFG_DEL_IDENTIFIER;
            message.Data.Add((byte)(serial_dec & 0xff));
            message.Data.Add((byte)(serial_dec >> 8 & 0xff));
            message.Data.Add((byte)(serial_dec >> 16 & 0xff));
            message.Data.Add((byte)(serial_dec >> 24 & 0xff));
            message.Data.Add((byte)(serial_dec >> 32 & 0xff));
            message.Data.Add((byte)(serial_dec >> 40 & 0xff));
            message.Data.Add((byte)(serial_dec >> 48 & 0xff));
            message.Data.Add((byte)(serial_dec >> 56 & 0xff));

            return SendMessageToController(message);           
        }

        /// <summary>
        /// Older removal layout: a leading 1 plus 8 card bytes, 9 bytes padded to 16 on the wire.
        /// </summary>
        public bool DeleteIdentifiersPre2018(Int64 card)
        {
            Logger("Un-Register card (old protocol): " + card.ToString());

            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.UDP;
            message.Code = Code.CNFG_DEL_IDENTIFIER;
            message.Data.Add(1);
            message.Data.Add((byte)(card & 0xff));
            message.Data.Add((byte)((card >> 8) & 0xff));
            message.Data.Add((byte)((card >> 16) & 0xff));
            message.Data.Add((byte)((card >> 24) & 0xff));
            message.Data.Add((byte)((card >> 32) & 0xff));
            message.Data.Add((byte)((card >> 40) & 0xff));
            message.Data.Add((byte)((card >> 48) & 0xff));
            message.Data.Add((byte)((card >> 56) & 0xff));

            return SendMessageToController(message);     
        }
        public void DeleteIdentifiersPre2018(string serial_dec)
        {
            DeleteIdentifiersPre2018(Convert.ToInt64(serial_dec));
        }

        /// <summary>
        /// Sends reader number and access mode as a two-byte CONTROL/REQUEST_CONFIG payload; the
        /// send result is discarded.
        /// </summary>
        public void ModifyReaderStatus(byte reader, byte bAccessMode)
        {
            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.CONTROL;
            message.Code = Code.REQUEST_CONFIG;
            message.Data.Add(reader);
            message.Data.Add(bAccessMode);

            SendMessageToController(message);
        }

        /// <summary>
        /// Sends two 9-byte UDP-facility SET_FACTORY_CONFIG messages, output 3 first and then
        /// output 4, each padded to 16 bytes on the wire. The second is sent even if the first
        /// fails.
        /// </summary>
        public void SetRelayForManualUse()
        {
            //RELE MANUALE
            {
                //SOLO X KT02
                {
                    {
                        ControllerMessage message = new ControllerMessage();
                        message.Facility = Facility.UDP;
                        message.Code = Code.SET_FACTORY_CONFIG;
                        message.Data.Add(3); //-- uscita: rele1
                        message.Data.Add(1); //-- stato uscita: non attiva
                        message.Data.Add(0); //-- stato titolo: 0
                        message.Data.Add(0); //-- stato cpu:   0
                        message.Data.Add(0); //-- stato lettore: 0
                        message.Data.Add(0); //-- motivo attivazione: manuale
                        message.Data.Add(0);
                        message.Data.Add(0);
                        message.Data.Add(0); //-- tempo/durata in secondi
                        
                        SendMessageToController(message);
                    }
                    {
                        ControllerMessage message = new ControllerMessage();
                        message.Facility = Facility.UDP;
                        message.Code = Code.SET_FACTORY_CONFIG;
                        message.Data.Add(4);  //-- uscita: rele2
                        message.Data.Add(1);  //-- stato uscita: non attiva
                        message.Data.Add(0);  //-- stato titolo: 0 
                        message.Data.Add(0);  //-- stato cpu: 0  
                        message.Data.Add(0);  //-- stato lettore: 0  
                        message.Data.Add(0);  //-- motivo attivazione: manuale
                        message.Data.Add(0);
                        message.Data.Add(0);
                        message.Data.Add(0);   //-- tempo/durata in secondi
                        
                        SendMessageToController(message);
                    }
                }
            }
        }
        /// <summary>
        /// Three-byte CONTROL/SET_FACTORY_CONFIG payload: the relay number, 1 and the time byte as
        /// given; the send result is discarded.
        /// </summary>
        public void ActivateRelay(byte relay, byte time)
        {
            ControllerMessage message = new ControllerMessage();
            message.Facility = Facility.CONTROL;
            message.Code = Code.SET_FACTORY_CONFIG;
            message.Data.Add(relay);
            message.Data.Add(1);
            message.Data.Add(time);

            SendMessageToController(message);
        }

    }
}
