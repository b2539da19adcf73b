using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A master tool with what belongs to it: maintenances, certifications and (for a kit) the kit template.</summary>
    [DataContract]
    public class WcfMasterToolUpdate
    {
        [DataMember] public WcfMasterTool MasterTool { get; set; }
        /// <summary>The user-defined fields the master tool's values are given for.</summary>
        [DataMember] public int[] UserDefinedFieldIds { get; set; }
        [DataMember] public WcfMasterMaintenance[] MasterMaintenances { get; set; }
        [DataMember] public int[] Certifications { get; set; }
        [DataMember] public WcfMasterToolParentChild[] KitTemplate { get; set; }

        //---------------------------------------------------------------------------------------------
        public WcfMasterToolUpdate(WcfMasterTool masterTool, int[] userDefinedFieldIds)
        {
            MasterTool = masterTool;
            UserDefinedFieldIds = userDefinedFieldIds;
        }
    }
}
