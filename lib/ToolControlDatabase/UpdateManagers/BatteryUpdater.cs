using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>
    /// Stores the batteries a device reported (each in its location and slot) and queues a
    /// BatteryUpdate pending update for the device's location, so the service gets them.
    /// </summary>
    public class BatteryUpdater : IDbUpdateManager
    {
        private readonly List<WcfBattery> mBatteries;
        private readonly EventLogInfo mEventInfo;

        //---------------------------------------------------------------------------------------------
        public BatteryUpdater(List<WcfBattery> batteries, EventLogInfo eventInfo)
        {
            mBatteries = batteries ?? new List<WcfBattery>();
            mEventInfo = eventInfo;
        }

        //---------------------------------------------------------------------------------------------
        public void ManageUpdate(LogInfo logInfo)
        {
            var batteryDb = new BatteryDb(logInfo.DbConnection);
            foreach (WcfBattery battery in mBatteries)
            {
                batteryDb.Add(battery);
            }

            new PendingUpdateDb(logInfo.DbConnection).UpdateForDevice(new WcfPendingUpdate
            {
                TimeUpdated = DateTime.UtcNow,
                LocationId = mEventInfo?.DeviceLocationId ?? mBatteries.Select(b => b.LocationId).FirstOrDefault(),
                UpdateType = PendingUpdateTypes.BatteryUpdate
            });
        }
    }
}
