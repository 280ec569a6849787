using System;
using System.Net;
using System.Net.Sockets;

namespace DemoVelviVikCTL04_KT02 {
	public class Configurator {
		
		/// <summary>
		/// Тип делегата для найденного контроллера.
		/// </summary>
		/// <param name="VelvivikCtrl">Найденный контроллер.</param>
        public delegate void OnFinded(VelvivikController VelvivikCtrl);

        /// <summary>
        /// Получить данные о типе
        /// </summary>
        /// <param name="AControllerType">тип контроллера.</param>
        /// <returns>Перко контроллер.</returns>
        protected static VelvivikController GetVelvivikControllerOnType(VelvivikControllerType AControllerType){
		    // PPKOP and fire types give null, and Find then skips them. Any other unlisted value
		    // throws ArgumentException. Both access types build the base class, whose Find decodes
		    // the actual model from each reply.
		    VelvivikController LVelvivikController = null;
		    switch (AControllerType){
		        case VelvivikControllerType.VelvivikAccessController:
		            LVelvivikController = new VelvivikController();
		        break;
		        case VelvivikControllerType.VelvivikCTL04AccessCtrl:
		            LVelvivikController = new VelvivikController();
		        break;
		        case VelvivikControllerType.VelvivikPPKOPController:
		        case VelvivikControllerType.VelvivikFireController:
		        case VelvivikControllerType.VelvivikFirePanel:
		        break;
		        default:
		            throw new ArgumentException("ControllerType = " + AControllerType.ToString());
		    }
		    return LVelvivikController;
		}
		
		/// <summary>
		/// Функция для сканирования через широковещательные пакеты в сети УДП
		/// </summary>
		/// <param name="AControllerType">Тип контроллера</param>
		/// <param name="NetInterfaceIP">Айпишник</param>
		/// <param name="AddInList">Твоя функция</param>
		/// <param name="ABroadCast">Широковещательный ли это запрос.</param>
		public static void Find(VelvivikControllerType AControllerType, IPAddress NetInterfaceIP, OnFinded AddInList, Boolean ABroadCast){
			VelvivikController LVelvivikController = GetVelvivikControllerOnType(AControllerType);
			if (LVelvivikController == null)
				return; // PPKOP and fire controllers: none of these is looked for
		    // Broadcast binds the chosen local interface on an ephemeral port and sends to
		    // 255.255.255.255. Any error there, a failed bind included, ends the search silently.
		    // Otherwise the search binds any local address, sends straight to NetInterfaceIP and
		    // lets errors reach the caller.
		    if (ABroadCast){
			    try
			    {
					// The socket goes into UDPSocket because the controller's Find reads and
					// writes through that property. It is closed when the using block ends.
					using (SocketUDP LSocketUDP = LVelvivikController.UDPSocket = new SocketUDP(new IPEndPoint(NetInterfaceIP, 0), new IPEndPoint(IPAddress.Broadcast, LVelvivikController.PortUDP))){
						// Null results, meaning models with no class, never reach AddInList.
						LVelvivikController.Find(delegate(VelvivikController AController){
				        	if (AController != null)
					            AddInList(AController);
				        });
				    }
			    }
			    catch (Exception) 	{ }
		    } else {
		        using (SocketUDP LSocketUDP = LVelvivikController.UDPSocket = new SocketUDP(new IPEndPoint(0, 0), new IPEndPoint(NetInterfaceIP, LVelvivikController.PortUDP))) {
		            LVelvivikController.Find(delegate(VelvivikController AController) {
		                if (AController != null)
		                    AddInList(AController);
		            });
		        }
		    }
		}
	}
}
