using ToolControlDevice.Hardware.Interfaces;

namespace ToolControlDevice.Hardware.CbiBoard
{
    /// <summary>
    /// Binds the DralaNix socket to the hardware interface contract; it adds no behaviour.
    /// </summary>
    public class HardwareInterface : DralaNixSocketInterface, IHardwareInterface
    {
        public HardwareInterface(string ipAddress)
            :base(ipAddress)
        {

        }
    }
}
