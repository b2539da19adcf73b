namespace ToolControlDatabase
{
    /// <summary>
    /// The tables of the device database. Each part of this class (one file per area of the data)
    /// holds its tables in static <see cref="TableDefinition"/> arrays; <see cref="DbUpdater"/>
    /// creates them all.
    /// </summary>
    internal static partial class DeviceSchema
    {
    }
}
