/*
 * For kiosk devices, the new-device process skips the new-or-import choice and goes straight to
 * serial number entry.
 */
namespace ToolControlDevice.Hardware
{
    public class NewDeviceSetupKiosk : AbstractNewDeviceSetupDb
    {
        public NewDeviceSetupKiosk(AbstractDeviceInfo mediator)
            : base(mediator)
        {
        }

        protected override void PromptUserToStartNewDeviceProcess()
        {
            PromptUserToEnterNewSerialNumber();
        }
    }
}
