using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One tool: an item of a part number (master tool) with its own identity, home and device
    /// location, pocket, quantity and tags. IDs of 100000 and up are the service's, lower ones are
    /// local and not yet synced.
    /// </summary>
    [DataContract]
    public class WcfTool
    {
        [DataMember] public int ID { get; set; }
        [DataMember] public bool Deactivated { get; set; }
        [DataMember] public int MasterToolID { get; set; }
        [DataMember] public int DefaultToolID { get; set; }
        [DataMember] public int HomeLocationID { get; set; }
        [DataMember] public int DeviceLocationID { get; set; }
        [DataMember] public int? PocketID { get; set; }
        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public string CustomerID { get; set; }
        /// <summary>The kit this tool belongs to, if any (read from the tool's parent-child link).</summary>
        [DataMember] public int? ParentToolID { get; set; }
        [DataMember] public string User01 { get; set; }
        [DataMember] public string User02 { get; set; }
        [DataMember] public decimal Quantity { get; set; }
        /// <summary>The quantity below which the tool needs restocking; null for none.</summary>
        [DataMember] public decimal? MinimumQuantity { get; set; }
        /// <summary>The optical colour ID tag code of the tool, if it has one.</summary>
        [DataMember] public int? ColorTag { get; set; }
        /// <summary>The RFID tag (EPC) of the tool, if it has one.</summary>
        [DataMember] public string Tag { get; set; }

        //---------------------------------------------------------------------------------------------
        /// <summary>An empty tool, for deserialization.</summary>
        public WcfTool()
        {
        }

        //---------------------------------------------------------------------------------------------
        public WcfTool(int id)
        {
            ID = id;
        }

        //---------------------------------------------------------------------------------------------
        public WcfTool(int id, bool deactivated, int masterToolId, int defaultToolId, int homeLocationId, int deviceLocationId,
            int? pocketId, string serialNumber, string customerId, int? parentToolId, string user01, string user02,
            decimal quantity, decimal? minimumQuantity, int? colorTag, string tag)
        {
            ID = id;
            Deactivated = deactivated;
            MasterToolID = masterToolId;
            DefaultToolID = defaultToolId;
            HomeLocationID = homeLocationId;
            DeviceLocationID = deviceLocationId;
            PocketID = pocketId;
            SerialNumber = serialNumber;
            CustomerID = customerId;
            ParentToolID = parentToolId;
            User01 = user01;
            User02 = user02;
            Quantity = quantity;
            MinimumQuantity = minimumQuantity;
            ColorTag = colorTag;
            Tag = tag;
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"Tool {ID}: master {MasterToolID}, home {HomeLocationID}, device {DeviceLocationID}, pocket {PocketID?.ToString() ?? "none"}, " +
                   $"serial '{SerialNumber}', customer '{CustomerID}', qty {Quantity}, colorTag {(ColorTag.HasValue ? ColorTag.Value.ToString("X") : "none")}, " +
                   $"tag '{Tag}', parent {ParentToolID?.ToString() ?? "none"}{(Deactivated ? ", deactivated" : "")}";
        }
    }
}
