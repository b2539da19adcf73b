/*
 * Join-service worker for portal locations, created by the factory; the constructor only forwards
 * its arguments to the base worker.
 */
using System.Windows;
using System.Net.NetworkInformation;

namespace ToolControlDevice.ServiceInterface {
	public class PortalJoinServiceBGW : AbstractJoinServiceBGW {
		public PortalJoinServiceBGW(IDeviceInfo info, string deviceSerialNumber,
									JoinServiceInfo joinInfo, bool restartRequired)
			: base(info, deviceSerialNumber, joinInfo, restartRequired)
		{}
	}
}
