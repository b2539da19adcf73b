/*
 * Chooses the join-service background worker for a device by the type of its location. It passes
 * the same four arguments to each concrete worker and throws for location types that have no
 * device join worker.
 */
using System;
using ToolControlSystem.Enums;

namespace ToolControlDevice.ServiceInterface {
	public static class JoinServiceBGWFactory {
		public static AbstractJoinServiceBGW Get(IDeviceInfo info, string deviceSerialNumber,
												 JoinServiceInfo joinInfo, bool restartRequired) {
			// Only the location type decides the worker; the serial number, join info and restart
			// flag are forwarded unchanged.
			switch (info.DeviceLocation.LocationType) {
				case LocationTypes.OpticalToolbox:
					return new OpticalToolboxJoinServiceBGW(info, deviceSerialNumber,
															joinInfo, restartRequired);
				case LocationTypes.RfidCabinet:
					return new RfidCabinetJoinServiceBGW(info, deviceSerialNumber,
														 joinInfo, restartRequired);
				case LocationTypes.ToolCrib:
					return new ToolCribJoinServiceBGW(info, deviceSerialNumber,
													  joinInfo, restartRequired);
				case LocationTypes.ToolKiosk:
					 return new ToolKioskJoinServiceBGW(info, deviceSerialNumber,
													  joinInfo, restartRequired);
				case LocationTypes.Portal:
					return new PortalJoinServiceBGW(info, deviceSerialNumber,
													joinInfo, restartRequired);
				// These location types are known but rejected with NotSupportedException naming
				// the type.
				case LocationTypes.Service:
				case LocationTypes.Undetermined:
				case LocationTypes.Bluetooth:
					throw new NotSupportedException(info.DeviceLocation.LocationType.ToString());
			}
			// Reached for any location type not listed above, signalled by NotImplementedException
			// instead.
			throw new NotImplementedException(info.DeviceLocation.LocationType.ToString());
		}
	}
}
