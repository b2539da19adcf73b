using System.Data;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Moves and sizes one region of interest to a corrected rectangle, and if asked records the
    /// region's drawer in the pending updates so the service receives the drawer's regions.
    /// </summary>
    public class RoiUpdater
    {
        private readonly WcfRoi mRoi;
        private readonly bool mAddPendingUpdate;
        private readonly int mDeviceLocationId;

        //---------------------------------------------------------------------------------------------
        /// <param name="roi">The region: its id and the new rectangle.</param>
        /// <param name="addPendingUpdate">True to record the drawer's regions for the service (false when the caller records the drawer itself).</param>
        /// <param name="deviceLocationId">The device's location, under which the pending update is recorded.</param>
        public RoiUpdater(WcfRoi roi, bool addPendingUpdate, int deviceLocationId)
        {
            mRoi = roi;
            mAddPendingUpdate = addPendingUpdate;
            mDeviceLocationId = deviceLocationId;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Writes the rectangle through the log info's connection.</summary>
        public void ManageUpdate(LogInfo logInfo)
        {
            new RoiDb(logInfo.DbConnection, true).UpdateRectangle(mRoi);
            if (mAddPendingUpdate)
            {
                int? drawer = DeviceDbSql.ReadScalarInt(logInfo.DbConnection, "SELECT MIN(Drawer) FROM Pockets WHERE ROIID = @roiId",
                    ("@roiId", SqlDbType.Int, mRoi.ID));
                if (drawer.HasValue)
                {
                    DeviceDbSql.QueuePendingUpdate(logInfo.DbConnection, PendingUpdateTypes.DrawerRoisUpdate, drawer.Value, mDeviceLocationId);
                }
            }
        }
    }
}
