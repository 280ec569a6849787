/*
 * Byte values for the header fields of controller messages. Signature separates a call from a
 * return, and Facility and Code say what the message is about. The indication socket matches Call,
 * ID_CONTROL and CNFG_READERS to detect card identifications.
 */
namespace DemoVelviVikCTL04_KT02
{
    public enum Signature : byte
    {
        Call = 0xF1,
        Return = 0xF2
    }

    public enum Facility : byte
    {
        UDP = 0x01,
        CONTROL = 0x02,
        GROUP_CONTROL = 0x03,
        DATA = 0x04,
        DIAGNOSTIC = 0x05,
        UPLOAD = 0x06,
        ID_CONTROL = 0x07,
        SERVICE = 0x08
    }

    public enum Code : byte
    {
        REQUEST_CONFIG = 0x01,
        CHANGE_CONFIG = 0x02,
        SET_FACTORY_CONFIG = 0x03,
        CNFG_READERS = 0x04,
        CNFG_SPATIAL_ZONE = 0x06,
        CNFG_ALARM_GENERATOR = 0x07,
        CNFG_ADD_IDENTIFIER = 0x0F,
        CNFG_DEL_IDENTIFIER = 0x10,
        CNFG_STARTS_SESSION = 0x80
    }
}
