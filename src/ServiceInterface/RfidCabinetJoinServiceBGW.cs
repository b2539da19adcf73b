/*
 * Join-service worker for RFID cabinet locations; its constructor passes every argument straight
 * to the base worker.
 */
using System.Windows;

namespace ToolControlDevice.ServiceInterface {
	public class RfidCabinetJoinServiceBGW : AbstractJoinServiceBGW {
		public RfidCabinetJoinServiceBGW(IDeviceInfo info, string deviceSerialNumber,
										 JoinServiceInfo joinInfo, bool restartRequired)
			: base(info, deviceSerialNumber, joinInfo, restartRequired)
		{}
	}
}
