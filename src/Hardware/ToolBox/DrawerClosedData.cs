/*
 * Holds no data; it declares only an empty parameterless constructor.
 */
namespace ToolControlDevice.Hardware.Toolbox
{
    public class DrawerClosedData
    {
        public DrawerClosedData()
        {
        }
    }
}
