using System;
using ToolControlSystem.Wcf;

namespace ToolControlSystem
{
    /// <summary>
    /// Where and in which session the device's event logs happen: the device's location and its
    /// administrative parent, and, while someone is logged in, the session and its work location.
    /// </summary>
    public class EventLogInfo
    {
        private static readonly DateTime SESSION_EPOCH = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static int sLastSessionId;

        public int DeviceLocationId { get; set; }
        public int DeviceParentLocationId { get; set; }

        /// <summary>The open session's id, or null between sessions.</summary>
        public int? SessionID { get; private set; }
        public int? WorkLocationParentId { get; private set; }
        public WcfLocation WorkLocation { get; private set; }
        public WcfLocationGeneric LocationGeneric { get; private set; }
        public string WorkOrder { get; private set; }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Opens a session with a new id: the seconds since 2000 (UTC), or one more than the last id
        /// when two sessions start within a second.
        /// </summary>
        public void StartSession(int? workLocationParentId, WcfLocation workLocation, WcfLocationGeneric locationGeneric, string workOrder)
        {
            int id = (int)(DateTime.UtcNow - SESSION_EPOCH).TotalSeconds;
            sLastSessionId = Math.Max(id, sLastSessionId + 1);
            SessionID = sLastSessionId;
            WorkLocationParentId = workLocationParentId;
            WorkLocation = workLocation;
            LocationGeneric = locationGeneric;
            WorkOrder = workOrder;
        }

        //---------------------------------------------------------------------------------------------
        public void EndSession()
        {
            SessionID = null;
            WorkLocationParentId = null;
            WorkLocation = null;
            LocationGeneric = null;
            WorkOrder = null;
        }
    }
}
