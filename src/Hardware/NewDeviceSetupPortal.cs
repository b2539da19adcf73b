/*
 * Portal variant of database-backed new device setup: starting the process goes straight to the
 * serial number entry prompt.
 */
using ToolControlGUI;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware
{
    public class NewDeviceSetupPortal : AbstractNewDeviceSetupDb
    {
        public NewDeviceSetupPortal(AbstractDeviceInfo mediator) : base(mediator)
        {
        }

        protected override void PromptUserToStartNewDeviceProcess()
        {
            PromptUserToEnterNewSerialNumber();
        }
    }
}
