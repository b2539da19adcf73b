/*
 * Join-service worker for optical toolbox locations; it only forwards its constructor arguments to
 * the base worker.
 */
namespace ToolControlDevice.ServiceInterface {
	public class OpticalToolboxJoinServiceBGW : AbstractJoinServiceBGW {
		public OpticalToolboxJoinServiceBGW(IDeviceInfo info, string deviceSerialNumber,
											JoinServiceInfo joinInfo, bool restartRequired)
			: base(info, deviceSerialNumber, joinInfo, restartRequired)
		{}
	}
}
