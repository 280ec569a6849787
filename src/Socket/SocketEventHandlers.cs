namespace DemoVelviVikCTL04_KT02 {
    /// <summary>
    /// These use the usual sender/arguments shape. Each arguments class carries the decoded data
    /// for one kind of socket.
    /// </summary>
    public delegate void SocketStatusEventHandler(object sender, SocketStatusEventArgs e);
    public delegate void SocketMainReceiveEventHandler(object sender, SocketMainReceiveEventArgs e);
    public delegate void SocketJournalReceiveEventHandler(object sender, ReceiveJournalEventArgs e);
    public delegate void SocketReceiveIndicationEventHandler(object sender, ReceiveIndicationEventArgs e);
    public delegate void SocketReceiveVerificationEventHandler(object sender, ReceiveVerificationEventArgs e);
}
