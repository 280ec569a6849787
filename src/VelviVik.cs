using System;
using System.Net;
using System.Net.NetworkInformation;

namespace DemoVelviVikCTL04_KT02
{
    /// <summary>
    /// Класс контроллеров доступа VelviVik.
    /// </summary>
    public class VelvivikController
    {
        /// <summary>
        /// Configurator.Find assigns this for the length of one search, and Find below needs it to
        /// be set.
        /// </summary>
        private SocketUDP FSocketUDP;

        private VelvivikControllerType FCtrlType;
        public ModelType FCtrlModelType;

        /// <summary>
        /// IP-адрес сетевого контроллера
        /// </summary>
        public IPAddress IP;

        /// <summary>
        /// Маска подсети, в которой работает контроллер
        /// </summary>
        public IPAddress NetMask;

        /// <summary>
        /// IP-адрес шлюза, через который контроллер взаимодействует с сетью
        /// </summary>
        public IPAddress RouterIP;

        /// <summary>
        /// МАС-адрес сетевого контроллера
        /// </summary>
        public PhysicalAddress MAC;

        /// <summary>
        /// Ёмкость устройства хранения карт и кодов ключей доступа (количество пользователей)
        /// </summary>
        public Int32 MaxCardCount;

        /// <summary>
        /// Количество подключённых считывателей Проксимити-карт и бесконтактных ключей
        /// </summary>
        public Byte ReaderCount;

        /// <summary>
        /// Количество подключённых дискретных выходов (обычно — на исполнительные устройства)
        /// </summary>
        public Byte OutputCount;

        /// <summary>
        /// Количество подключённых дискретных входов (обычно — от устройств управления вручную)
        /// </summary>
        public Byte InputCount;

        public bool boUseEncryption;

        /// <summary>
        /// UDP-порт
        /// </summary>
        public Int32 PortUDP { get { return 18900; } }
        
        /// <summary>
        /// TCP-порт контроля состояния контроллера
        /// </summary>
        public Int32 PortControl { get { return 18902; } }
        
        /// <summary>
        /// TCP-порт чтения регистрационного журнала
        /// </summary>
        public Int32 PortRegisterJournal { get { return 18903; } }
        
        /// <summary>
        /// TCP-порт контроля индикации устройств доступа в реальном времени
        /// </summary>
        public Int32 PortIndication { get { return 18904; } }
        
        /// <summary>
        /// TCP-порт ручного управления контроллером
        /// </summary>
        public Int32 PortVerification { get { return 18905; } }
        
        /// <summary>
        /// TCP-порт чтения журнала состояний дискретных входов (мониторинг)
        /// </summary>
        public Int32 PortMonitorJournal { get { return 18906; } }

        public SocketUDP UDPSocket { get { return FSocketUDP; } set { FSocketUDP = value; } }

        public VelvivikControllerType CtrlType { get { return FCtrlType; } set { FCtrlType = value; } }
        /// <summary>
        /// This is set from the reported model during discovery. CL04_CT01 is built for two models,
        /// and only this value tells them apart.
        /// </summary>
        public ModelType CtrlModelType { get { return FCtrlModelType; } set { FCtrlModelType = value; } }


        public IPAddress IPVelvivik = new IPAddress(new byte[4]);
        public IPAddress SubnetMaskVelvivik = new IPAddress(new byte[] { 255, 0, 0, 0 });
        public IPAddress GatewayVelvivik = new IPAddress(new byte[4]);

        /// <summary>
        /// This is empty for the base class; model subclasses set it in their constructors.
        /// </summary>
        public string ShortModelName = "";
        public string CategoryName = "";
        
        /// <summary>
        /// This is the receive timeout in milliseconds for each reply, not for the whole search.
        /// Every reply restarts the wait, so replies at 1 s and 3 s end the search at about 7 s.
        /// </summary>
        public virtual int TimeOutFind { get { return 4000; }}

        /// <summary>
        /// This is display text, and each model class overrides it.
        /// </summary>
        public override string ToString() {
            return "Access controllers";
        }

        /// <summary>
        /// This maps the reported model byte to a class, and CTL04_Turnstile and
        /// CTL04_Turnstile2018 share CL04_CT01. CTL04_Turnstile_RS485, CTL04_2Ctrls_RS485 and any
        /// unlisted value give null, which Configurator drops. Only IP, mask, router and MAC are
        /// copied; the counts and MaxCardCount keep their defaults.
        /// </summary>
        protected VelvivikController DecodeREQUEST_CONFIG(ProtocolUDP.Ctrl_REQUEST_CONFIG ARequestConfig) {
            VelvivikController LVelvivikController = null;

            switch (ARequestConfig.VelvivikModelType) {
                case ModelType.CTL04_KT05:
                        LVelvivikController = new CTL04_KT05();
                        LVelvivikController.CtrlModelType = ModelType.CTL04_KT05;
                        break;
                case ModelType.CTL04_Turnstile:
                    LVelvivikController = new CL04_CT01();
                    LVelvivikController.CtrlModelType = ModelType.CTL04_Turnstile;
                    break;
                case ModelType.CTL04_LOCK2Sides:
                    LVelvivikController = new CL04_CL03();
                    LVelvivikController.CtrlModelType = ModelType.CTL04_LOCK2Sides;
                    break;
                case ModelType.CTL04_LOCK2Sides_RS485:
                    LVelvivikController = new CL04_CL03_485();
                    LVelvivikController.CtrlModelType = ModelType.CTL04_LOCK2Sides_RS485;
                    break;
                case ModelType.CTL04_Turnstile2018:
                    LVelvivikController = new CL04_CT01();
                    LVelvivikController.CtrlModelType = ModelType.CTL04_Turnstile2018;
                    // This is a process-wide side effect. Finding one such controller switches
                    // journal parsing for every controller, and nothing here sets it back.
                    VelvivikSocketJournal.OldParsing = false;
                    break;
                case ModelType.CTL04_Turnstile_RS485:
                    break;
                case ModelType.CTL04_2Ctrls_RS485:
                    break;
            }
            
            if(LVelvivikController != null) {
                LVelvivikController.IP = ARequestConfig.IP;
                LVelvivikController.NetMask = ARequestConfig.NetMask;
                LVelvivikController.RouterIP = ARequestConfig.RouterIP;
                LVelvivikController.MAC = ARequestConfig.MAC;
            }
            
            return LVelvivikController;
        }

        /// <summary>
        /// UDPSocket must be set before calling. The search blocks until no reply arrives for
        /// TimeOutFind ms, calling onFind on this thread once per reply, possibly with null. The
        /// caller's read timeout is restored even when the search throws.
        /// </summary>
        public void Find(OnFind onFind) {
            var Lt = UDPSocket.TimeoutRead;
            try {
                UDPSocket.TimeoutRead = TimeOutFind;
                ProtocolUDP.Serv_REQUEST_CONFIG.Send<ProtocolUDP.Ctrl_REQUEST_CONFIG, ProtocolUDP.Serv_REQUEST_CONFIG>(
                        UDPSocket, ARequestConfig => onFind(DecodeREQUEST_CONFIG(ARequestConfig)));
            } finally {
                UDPSocket.TimeoutRead = Lt;
            }
        }
    }

    /// <summary>
    /// Сетевой контроллер доступа две двери VelviVik-CL01
    /// </summary>
    public class CL01 : VelvivikController {


        /// <summary>
        /// Each model subclass only sets ShortModelName and the display text; protocol handling
        /// stays in the base class.
        /// </summary>
        public CL01(){
            ShortModelName = "VelviVik-CL01";
        }


        public override string ToString() {
            return "Lock controller VelviVik-CL01";
        }
    }

    /// <summary>
    /// Сетевой контроллер доступа две двери VelviVik-CL02
    /// </summary>
    public class CL02 : VelvivikController {

        public CL02() {
            ShortModelName = "VelviVik-CL02";
        }

        public override string ToString() {
            return "Lock controller VelviVik-CL02";
        }
    }

    /// <summary>
    /// Сетевой контроллер доступа две двери VelviVik-CL03 10000 идентификаторов.
    /// </summary>
    public class CL03 : VelvivikController {

        public CL03() {
            ShortModelName = "VelviVik-CL03 (10000 identifiers)";
        }


        public override string ToString() {
            return "Lock controller VelviVik-CL03 (10000 identifiers)";
        }
    }
    
    public class CL03_bigflash : VelvivikController {
        public CL03_bigflash() {
            ShortModelName = "VelviVik-CL03 (50000 identifiers)";
        }
        
        
        public override string ToString() {
            return "Lock controller VelviVik-CL03 (50000 identifiers)";
        }
    }

    /// <summary>
    /// Сетевой контроллер Турникета на 50000.
    /// </summary>
    public class CT01_bigflash : VelvivikController {
        public CT01_bigflash() {
            ShortModelName = "VelviVik-CT01 (50000 identifiers)";
        }
       

        public override string ToString() {
            return "Turnstile controller VelviVik-CT01 (50000 identifiers)";
        }
    }

    /// <summary>
    ///  Сетевой контроллер Турникета VelviVik - CT01 на 10000.
    /// </summary>
    public class CT01 : VelvivikController {
        public CT01() {
            ShortModelName = "VelviVik-CT01 (10000 identifiers)";
        }

        public override string ToString() {
            return "Turnstile controller VelviVik-CT01 (10000 identifiers)";
        }
    }

    /// <summary>
    /// Сетевой контроллер Турникета на 50000.
    /// </summary>
    public class KT02_bigflash : VelvivikController {
        public KT02_bigflash() {
            ShortModelName = "VelviVik-KT02 (50000 identifiers)";
        }


        public override string ToString() {
            return "Turnstile box VelviVik-KT02 (50000 identifiers)";
        }
    }

    /// <summary>
    /// Сетевой контроллер  VelviVik - KT02 на 10000.
    /// </summary>
    public class KT02 : VelvivikController {
        public KT02() {
            ShortModelName = "VelviVik-KT02 (10000 identifiers)";
        }


        public override string ToString() {
            return "Turnstile box VelviVik-KT02 (10000 identifiers)";
        }
    }



    /// <summary>
    /// Коробка модернизации полноценных турникетов VelviVik-CTL04-KT02.3
    /// </summary>
    public class CTL04_KT05 : VelvivikController {
        public CTL04_KT05() {
            ShortModelName = "VelviVik-CTL04-KT02.3";
        }


        public override string ToString() {
            return "Turnstile box VelviVik-CTL04-KT02.3";
        }
    }

    /// <summary>
    /// Универсальный контроллер VelviVik-CTL04-CT01.3, CT01.2, CL04-CL03, CL04-CL04, CL04-CTL04-RS485 
    /// </summary>
    public class CL04_CT01 : VelvivikController {
        public CL04_CT01() {
            ShortModelName = "Turnstile controller";
        }

        public override string ToString() {
            return "CT/L04, turnstile controller";
        }
    }

    /// <summary>
    /// Универсальный контроллер VelviVik-CTL04-CT01 RS-485 - это модуль-интерфейс,с которым свяжешь другиен обычные контролееры
    /// </summary>
    public class CL04_CT01_485 : VelvivikController {
        public CL04_CT01_485() {
            ShortModelName = "Turnstile controller with RS-485 connection";
        }

        public override string ToString() {
            return "CT/L04, turnstile controller with RS-485 connection";
        }
    }

    public class CL04_CL03 : VelvivikController {
        public CL04_CL03() {
            ShortModelName = "Double-sided lock controller";
        }

        public override string ToString() {
            return "CT/L04, double-sided lock controller";
        }
    }


    public class CL04_CL03_485 : VelvivikController {
        public CL04_CL03_485() {
            ShortModelName = "Double-sided lock controller with RS-485 connection";
        }

        public override string ToString() {
            return "CT/L04, double-sided lock controller with RS-485 connection";
        }
    }

}
