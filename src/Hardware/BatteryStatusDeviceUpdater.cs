/*
 * Turns a battery control status report into a database update. GetUpdater copies the reported
 * batteries into a list, tags each one with the reporting device's location id from the event
 * info, and hands them, together with that info, to a BatteryUpdater. No events are raised for
 * this update, and sending it to a service is not supported.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase.UpdateManagers;
using ToolControlDevice.Hardware.BatteryStatus;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware
{
    public class BatteryStatusDeviceUpdater : AbstractGuiUpdater
    {
        private readonly BatteryControlStatus mStatus;
        private readonly EventLogInfo mEventInfo;

        public override ConditionLocations ConditionLocation { get; } = ConditionLocations.BatteryStatusDeviceUpdater;

        public BatteryStatusDeviceUpdater(BatteryControlStatus status, EventLogInfo eventInfo)
        {
            mStatus = status;
            mEventInfo = eventInfo;
        }

        protected override void FireEvents(IEventAggregator eventAggregator)
        {
        }

        protected override IDbUpdateManager GetUpdater()
        {
            List<WcfBattery> batteries = mStatus.BatteryStatuses.ToList();

            foreach (WcfBattery bat in batteries)
            {
                // The list holds the same WcfBattery objects as mStatus, so the location id is set
                // on those objects as well.
                bat.LocationId = mEventInfo.DeviceLocationId;
            }

            return new BatteryUpdater(batteries, mEventInfo);
        }

        protected override void InternalUpdateToService(IDisplayManagerInfo info)
        {
            throw new System.NotSupportedException();
        }
    }
}
