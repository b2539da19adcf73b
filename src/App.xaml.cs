using System.Windows;

namespace ToolControlDevice
{
    /// <summary>
    /// The program's start on the device.
    /// </summary>
    public partial class App : Application
    {
    }
}
