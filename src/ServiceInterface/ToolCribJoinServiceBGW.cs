/*
 * Join-service background worker for tool crib devices. It treats any serial other than "Z99AA000"
 * as a restore, and when joining fails with a duplicate service URL it clears the stored primary
 * join URL before the base class's error handling runs.
 */
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlGUI;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;


namespace ToolControlDevice.ServiceInterface
{
    public class ToolCribJoinServiceBGW: AbstractJoinServiceBGW
    {
        public ToolCribJoinServiceBGW(IDeviceInfo info, string deviceSerialNumber, JoinServiceInfo joinInfo, bool restartRequired)
            :base(info, deviceSerialNumber, joinInfo, restartRequired)
        {
        }

        protected override bool IsRestore => mDeviceSerialNumber != "Z99AA000";

        protected override void DoWorkErrorHandler(ConditionInfo result)
        {
            // The stored URL is cleared first, so it is already gone when the base handler runs.
            if (result.Condition == ConditionCodes.DuplicateServiceUrl)
            {
                //clear url
                using (var conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    conn.Open();
                    new DeviceParametersDb(conn).UpdateSingleParameter(ParameterNamesDevice.ServicePrimaryJoinServiceUrl
                                                                       , null, null, null, null, null, false);
                }
            }
            base.DoWorkErrorHandler(result);
        }
    }
}
