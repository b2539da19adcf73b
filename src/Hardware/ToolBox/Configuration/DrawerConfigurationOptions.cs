using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox.Configuration
{
    /// <summary>
    /// The converter lets the options be shown through localized names, so renaming a member can
    /// change what users see.
    /// </summary>
    [System.ComponentModel.TypeConverter(typeof(LocalizedEnumConverter))]
    public enum DrawerConfigurationOptions
    {
        /// <summary>
        /// Standard 8-Drawer drawer arrangement
        /// </summary>
        Standard8Drawer,
        /// <summary>
        /// Standard 7-Drawer drawer arrangement (no second top drawer)
        /// </summary>
        Standard7Drawer,
        /// <summary>
        /// Custom drawer arrangement (using training to determine quantity and location)
        /// </summary>
        Custom
    }
}
