/*
 * Looks up the drop chute door or scanner interface from the device's hardware layer. Both public
 * methods share one generic lookup that succeeds only when the hardware interface is a
 * ToolReturnHardware. Any other hardware throws ToolControlException with ErrorWrongDropChuteType,
 * tagged with the location the caller supplied, so the error names the caller's step.
 */
using System;
using Common;
using ToolControlDevice.Hardware.DropChute;
using ToolControlDevice.Hardware.DropChute.Actuonix;
using ToolControlDevice.Hardware.DropChute.Pololu;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.ToolKiosk.DropChute
{
	public static class DropChuteHelper
	{
		public static IDropChuteDoors GetDropChuteDoorInterface(IDeviceInfo info, ConditionLocations location)
		{
			return GetInterfaceFromHardware(info, location, (hal) => hal.DropChuteDoorInterface);
		}
		
		public static IDropChuteScanner GetDropChuteScannerInterface(IDeviceInfo info, ConditionLocations location)
		{
			return GetInterfaceFromHardware(info, location, (hal) => hal.DropChuteScannerInterface);
		}

		/// <summary>
		/// interfaceGetter selects which property of the tool return HAL to return.
		/// </summary>
		private static T_INTERFACE GetInterfaceFromHardware<T_INTERFACE>(IDeviceInfo info, ConditionLocations location, Func<IToolReturnHAL, T_INTERFACE> interfaceGetter)
		{
			if (info.HardwareLayer.HardwareInterface is ToolReturnHardware toolReturn)
			{
				return interfaceGetter(toolReturn.HardwareLayer);
			}
		
			throw new ToolControlException(
				new ConditionInfo(
					ConditionCodes.ErrorWrongDropChuteType,
					location));
		}
	}
}
