using System;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One entry of the device's queue of changes to send to the service (table PendingUpdates):
    /// what kind of change and which row it names. What UpdateId and ToolId hold depends on the
    /// kind (a drawer number, a session id, a pocket id; for drawer syncs ToolId holds the
    /// responsible employee).
    /// </summary>
    [DataContract]
    public class WcfPendingUpdate
    {
        [DataMember] public PendingUpdateTypes UpdateType { get; set; }
        [DataMember] public int UpdateId { get; set; }
        [DataMember] public int ToolId { get; set; }
        [DataMember] public int LocationId { get; set; }
        /// <summary>When the change was queued (UTC).</summary>
        [DataMember] public DateTime TimeUpdated { get; set; }

        //---------------------------------------------------------------------------------------------
        public WcfPendingUpdate()
        {
        }

        //---------------------------------------------------------------------------------------------
        public WcfPendingUpdate(PendingUpdateTypes updateType, int updateId, DateTime timeUpdated)
        {
            UpdateType = updateType;
            UpdateId = updateId;
            TimeUpdated = timeUpdated;
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"{UpdateType} update {UpdateId}, tool {ToolId}, location {LocationId}, queued {TimeUpdated:o}";
        }
    }
}
