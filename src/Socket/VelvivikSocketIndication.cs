/*
 * Extends VelvivikSocket by inspecting each received controller message before passing it to the
 * base handler. When the message is an identification call and someone is subscribed, it unpacks
 * the reader number and the 64-bit card value into an IndicationData. It then raises
 * SocketIndicationReceive with that data.
 */
using System;

namespace DemoVelviVikCTL04_KT02 {
    public class IndicationData {
        public Int64 card;
        public byte reader;
        public string seriale;
        public string ip;
        public string verso;
        public string lettore;
        public string nometornello;
        public string lettore1As;
        public string lettore2As;
    }

    public class ReceiveIndicationEventArgs : EventArgs {
        public readonly IndicationData indication;

        public ReceiveIndicationEventArgs(IndicationData indication) {
            this.indication = indication;
        }
    }


    public class VelvivikSocketIndication : VelvivikSocket {

        public event SocketReceiveIndicationEventHandler SocketIndicationReceive;

        public VelvivikSocketIndication() : base() { }

        protected override void OnReceiveMessage(ControllerMessage message) {
            // Идентификация: Call, ID_CONTROL, код 4 — [считыватель, карта 8 байт]
            if (message.Signature == Signature.Call && message.Facility == Facility.ID_CONTROL && message.Code == Code.CNFG_READERS && SocketIndicationReceive != null) {
                IndicationData indication = new IndicationData();
                indication.reader = message.Data[0];
                // Reads the 8 bytes after the reader byte in the host's byte order. Fewer than 9
                // data bytes makes BitConverter throw.
                indication.card = BitConverter.ToInt64(message.Data.ToArray(), 1);
                // Zero-padded uppercase hex, e.g. card 4097 gives 0000000000001001.
                indication.seriale = indication.card.ToString("X16");
                indication.ip = message.remotendpoint.Address.ToString();
                SocketIndicationReceive(this, new ReceiveIndicationEventArgs(indication));
            }

            // Runs for every message, matched or not, after subscribers have handled the
            // indication.
            base.OnReceiveMessage(message);
        }
    }
}
