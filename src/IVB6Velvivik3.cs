using System.Runtime.InteropServices;

namespace DemoVelviVikCTL04_KT02
{
    /// <summary>
    /// There is one delegate per method of IVB6Velvivik3, with matching signatures.
    /// </summary>
    public delegate void DelegatoEvento(JournalMessage message);
    public delegate void DelegatoEventoIdentification(IndicationData Indication);
    public delegate void DelegatoEventoVerification(VerificationData ver);
    public delegate void DelegatoEventoRegistration(JournalMessage jour);
    public delegate void DelegatoKeepAlive(ControllerMessage msg);

    /// <summary>
    /// Interfaccia degli eventi di ObjectX3 per VB6
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IVB6Velvivik3
    {
        /// <summary>
        /// The interface is dispatch-only for late-bound VB6 clients, which bind these methods by
        /// name, so renaming one breaks existing handlers.
        /// </summary>
        void Evento(JournalMessage message);
        void EventoIdentification(IndicationData Indication);
        void EventoVerification(VerificationData ver);
        void EventoRegistration(JournalMessage jour);
        void EventoKeepAlive(ControllerMessage msg);
    }
}
