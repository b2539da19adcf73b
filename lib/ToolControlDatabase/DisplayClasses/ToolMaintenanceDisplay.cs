using ToolControlSystem.Wcf;

namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>A maintenance of a tool with the master maintenance (type, warning days) it follows.</summary>
    public class ToolMaintenanceDisplay
    {
        public WcfToolMaintenance ToolMaintenance { get; }
        /// <summary>The master maintenance; one with only its ID when the device does not know it.</summary>
        public WcfMasterMaintenance MasterMaintenance { get; }

        //---------------------------------------------------------------------------------------------
        internal ToolMaintenanceDisplay(WcfToolMaintenance toolMaintenance, WcfMasterMaintenance masterMaintenance)
        {
            ToolMaintenance = toolMaintenance;
            MasterMaintenance = masterMaintenance;
        }
    }
}
