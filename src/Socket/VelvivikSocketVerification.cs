using System;

namespace DemoVelviVikCTL04_KT02 {
    public class VerificationData {
        public Int64 card;
        public byte reader;
        public byte requestId;
        public string seriale;
        public string ip;
        public string verso;
        public string nometornello;
        public string lettore1As;
        public string lettore2As;
    }

    public class ReceiveVerificationEventArgs : EventArgs {
        public readonly VerificationData verification;

        public ReceiveVerificationEventArgs(VerificationData verification) {
            this.verification = verification;
        }
    }


    public class VelvivikSocketVerification : VelvivikSocket {

        public event SocketReceiveVerificationEventHandler SocketVerificationReceive;

        public VelvivikSocketVerification() : base() { }

        /// <summary>
        /// Only Call/ID_CONTROL/CHANGE_CONFIG messages are decoded, and only while someone is
        /// subscribed. Data needs at least 10 bytes: the reader, the request number, then an 8-byte
        /// card number in machine byte order.
        /// </summary>
        protected override void OnReceiveMessage(ControllerMessage message) {
            // Запрос контроллера: Call, ID_CONTROL, код 2 — [считыватель, номер запроса, карта 8 байт]
            if (message.Signature == Signature.Call && message.Facility == Facility.ID_CONTROL && message.Code == Code.CHANGE_CONFIG && SocketVerificationReceive != null) {
                VerificationData verification = new VerificationData();
                verification.reader = message.Data[0];
                verification.requestId = message.Data[1];
                verification.card = BitConverter.ToInt64(message.Data.ToArray(), 2);
                // This gives sixteen zero-padded upper-case hex digits; for example, card 0x1A2B
                // gives 0000000000001A2B.
                verification.seriale = verification.card.ToString("X16");
                verification.ip = message.remotendpoint.Address.ToString();
                SocketVerificationReceive(this, new ReceiveVerificationEventArgs(verification));
            }

            // The base handler runs for every message, verification ones included.
            base.OnReceiveMessage(message);
        }
    }
}
