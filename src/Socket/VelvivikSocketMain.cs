/*
 * Forwards each message parsed by VelvivikSocket to SocketMainReceive subscribers, wrapped in
 * SocketMainReceiveEventArgs.
 */
using System;

namespace DemoVelviVikCTL04_KT02 {
    public class SocketMainReceiveEventArgs : EventArgs {
        public readonly ControllerMessage message;

        public SocketMainReceiveEventArgs(ControllerMessage message) {
            this.message = message;
        }
    }


    public class VelvivikSocketMain : VelvivikSocket {

        public event SocketMainReceiveEventHandler SocketMainReceive;

        public VelvivikSocketMain() : base() { }

        /// <summary>
        /// Handlers run on the receive callback thread while the socket's mutex is held.
        /// </summary>
        protected override void OnReceiveMessage(ControllerMessage message) {
            if (SocketMainReceive != null) {
                SocketMainReceive(this, new SocketMainReceiveEventArgs(message));
            }

            base.OnReceiveMessage(message);
        }
    }
}
