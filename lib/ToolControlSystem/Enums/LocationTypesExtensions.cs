namespace ToolControlSystem.Enums
{
    /// <summary>What a location of each type can hold.</summary>
    public static class LocationTypesExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>True for the camera toolbox, whose tools sit in pockets of numbered drawers.</summary>
        public static bool HasDrawers(this LocationTypes locationType)
        {
            return locationType == LocationTypes.Toolbox;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True when a location of this type holds tools but no child locations: the devices (toolbox,
        /// locker, kiosk, portal, tower, carousel, Bluetooth), an employee, a kit and a tool. The tool
        /// crib, service, shipping and administrative locations, and an undetermined one, can have
        /// sub-locations.
        /// </summary>
        public static bool IsLeafOnly(this LocationTypes locationType)
        {
            switch (locationType)
            {
                case LocationTypes.Toolbox:
                case LocationTypes.Locker:
                case LocationTypes.ToolKiosk:
                case LocationTypes.Portal:
                case LocationTypes.ToolTower:
                case LocationTypes.Carousel:
                case LocationTypes.Bluetooth:
                case LocationTypes.Employee:
                case LocationTypes.Kit:
                case LocationTypes.Tool:
                    return true;
                default:
                    return false;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True when a device of this type, joining a service that holds its backup, may choose
        /// between restoring that backup and merging its own data: the devices that keep tools of
        /// their own (toolbox, locker, tool crib). A kiosk or portal only passes tools through, so it
        /// always merges.
        /// </summary>
        public static bool SupportsServiceJoinMergeOption(this LocationTypes locationType)
        {
            switch (locationType)
            {
                case LocationTypes.Toolbox:
                case LocationTypes.Locker:
                case LocationTypes.ToolCrib:
                    return true;
                default:
                    return false;
            }
        }
    }
}
