namespace ToolControlSystem.Enums
{
    /// <summary>
    /// What the kinds of file of a device are to the service: which ones a device keeps a backup of
    /// at the service (sent after it joins, brought back when a device restores from the service),
    /// and which ones are kept once per drawer (the request's TypeIndex is the drawer number).
    /// </summary>
    public static class FileTypesExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Whether a device of this hardware backs this kind of file up to the service: a toolbox
        /// its drawers' foam layouts and trained images, a tool kiosk its hardware preferences
        /// (door layout). Lockers, portals and tool cribs keep everything in the database.
        /// </summary>
        public static bool IsBackedUpFromDevice(this FileTypes type, DeviceHardwareTypes hardware)
        {
            switch (hardware)
            {
                case DeviceHardwareTypes.ToolChest:
                case DeviceHardwareTypes.ToolChestSim:
                    switch (type)
                    {
                        case FileTypes.DrawerFoam:
                        case FileTypes.ftFoam:
                        case FileTypes.ftFoamOriginal:
                        case FileTypes.AlignedFoamFile:
                        case FileTypes.DrawerImage:
                        case FileTypes.ToolboxTrainingImage:
                            return true;
                        default:
                            return false;
                    }
                case DeviceHardwareTypes.ToolReturnSlot:
                case DeviceHardwareTypes.ToolReturnSlotSim:
                    return type == FileTypes.ToolKioskHwPreferences;
                default:
                    return false;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Whether the device keeps one file of this kind per drawer, named by its serial number and
        /// the drawer number (1 to 14).
        /// </summary>
        public static bool IsDrawerIndexed(this FileTypes type)
        {
            switch (type)
            {
                case FileTypes.DrawerFoam:
                case FileTypes.ftFoam:
                case FileTypes.ftFoamNew:
                case FileTypes.ftFoamOriginal:
                case FileTypes.FoamFile:
                case FileTypes.AlignedFoamFile:
                case FileTypes.UnalignedFoamFile:
                case FileTypes.DrawerImage:
                case FileTypes.ToolboxTrainingImage:
                case FileTypes.WrongToolImage:
                case FileTypes.Image:
                    return true;
                default:
                    return false;
            }
        }
    }
}
