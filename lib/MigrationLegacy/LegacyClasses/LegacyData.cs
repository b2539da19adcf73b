using System.Collections.Generic;

namespace MigrationLegacy.LegacyClasses
{
    /// <summary>
    /// Everything read from the export folder of the older toolbox/locker software: the device's
    /// serial number, its box parameters, and its tools, pockets, camera regions, region colours and
    /// per-drawer training flags. <see cref="Serializer.ReadFromFiles"/> fills it; the file layout is
    /// documented there. A list whose file is absent is empty, never null.
    /// </summary>
    public class LegacyData
    {
        /// <summary>The device's serial number (sn.bin).</summary>
        public string SerialNumber { get; set; }

        /// <summary>The lock and RFID timing parameters (params.bin); null when the file is absent.</summary>
        public BoxParameters BoxParameters { get; set; }

        /// <summary>The tools (tools.bin).</summary>
        public List<Tool> ToolList { get; set; } = new List<Tool>();

        /// <summary>The pockets (pockets.bin).</summary>
        public List<Pocket> PocketList { get; set; } = new List<Pocket>();

        /// <summary>The camera regions trained for the pockets (regions.bin).</summary>
        public List<ToolRegion> RegionList { get; set; } = new List<ToolRegion>();

        /// <summary>The colours of the regions' trained signatures (colors.bin).</summary>
        public List<Color> ColorList { get; set; } = new List<Color>();

        /// <summary>Which training each drawer completed (drawers.bin).</summary>
        public List<DrawerTrainedData> DrawerTrainedDataList { get; set; } = new List<DrawerTrainedData>();
    }
}
