/*
 * Plain holder for one reading of the front door and light beam switches.
 */
namespace ToolControlDevice.Hardware.Interfaces
{
    public class PortalSwitchStates
    {
        public bool FrontDoorSwitchIsOpen;
        public bool LightBeamSwitchIsBroken;

        public PortalSwitchStates()
        {
        }
    }
}
