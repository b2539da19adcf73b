/*
 * Join-service background worker for tool kiosk devices that adds nothing to
 * AbstractJoinServiceBGW. The constructor only forwards its arguments, so restore detection and
 * error handling come from the base class.
 */
using Common;
using ToolControlGUI;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlDatabase;
using ToolControlSystem.LocalizedText;
using ToolControlDatabase.Update;

namespace ToolControlDevice.ServiceInterface
{
    public class ToolKioskJoinServiceBGW: AbstractJoinServiceBGW
    {
        public ToolKioskJoinServiceBGW(IDeviceInfo info, string deviceSerialNumber, JoinServiceInfo joinInfo, bool restartRequired) 
            :base(info, deviceSerialNumber, joinInfo, restartRequired)
        {
        }
    }
}
