/*
 * Pulls a filtered set of devices, employees and locations from the service into the local
 * database. Every other table sync is an empty override. Each active sync reports its progress to
 * the GUI, appends a tag to the shared log, deserializes a stream and bulk-writes the resulting
 * list through a database wrapper built on the shared connection.
 */
using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlGUI;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.ServiceInterface
{
    public class DbSyncerMerge : AbstractDeviceDbSyncer
    {
        /// <summary>
        /// Employee id that EmployeesSync removes from the employee stream before writing.
        /// </summary>
        protected readonly int mJoiningEmployeeId;

        public DbSyncerMerge(int joiningEmployeeId, int joiningLocationId, IDisplayManagerInfo info) : 
            base(joiningLocationId, info)
        {
            mJoiningEmployeeId = joiningEmployeeId;
        }
        
        /// <summary>
        /// Batteries, issued tools, pallets, pockets, maintenances, parent-child links, tools and
        /// tool statuses are not synchronized here, so these overrides do nothing.
        /// </summary>
        protected override void BatteriesSync()
        {
        }

        protected override void DevicesSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Devices);

            mLog.Append("DevicesSync ");
            var devices = DeserializeStreamRequest<WcfDevice>(
                DbStreamDataTypes.Device) as List<WcfDevice>;
            // Devices already stocked at the joining location are dropped, and each remaining
            // device has its tool link cleared before writing. If the stream result is not a
            // List<WcfDevice>, the cast yields null and both steps are skipped.
            devices?.RemoveAll((d) => d.InventoryLocationId == mJoiningLocationId);
            devices?.ForEach((d) => d.ToolId = null);
            WriteItemsToDbBulk(
                devices,
                new DeviceDb(mDbConnection));
        }

        protected override void EmployeesSync()
        {
            // Inform the GUI we are synchronizing employees
            SynchronizationStatusUpdated(EnumStrings.HotLinkTargetTypes_EmployeesTab);

            mLog.Append("EmployeesSync ");
            var employees = DeserializeStreamRequest<WcfEmployee>(DbStreamDataTypes.Employee) as
                List<WcfEmployee>;
            // The joining employee's own record is removed: with an id of 7, any streamed employee
            // whose Id is 7 is not written.
            employees?.RemoveAll((e) => e.Id == mJoiningEmployeeId);
            WriteItemsToDbBulk(
                employees,
                new EmployeeDb(mDbConnection, mUseServiceDb));
        }

        protected override void IssuedToolsSync()
        {
        }

        protected override void LocationsSync()
        {
            // Inform the GUI we are synchronizing locations
            SynchronizationStatusUpdated(EnumStrings.HotLinkTargetTypes_LocationsTab);

            mLog.Append("LocationsSync ");
            // Unlike the other two syncs, the location request carries the joining location id as
            // its DataKey.
            WriteItemsToDbBulk(
                DeserializeStreamRequest(new WcfDbStreamRequest
                {
                    DataType = DbStreamDataTypes.Location,
                    DataKey = mJoiningLocationId
                }) as List<WcfLocation>,
                new LocationDb(mDbConnection, mUseServiceDb));
        }

        protected override void PalletsSync()
        {
        }

        protected override void PocketsSync()
        {
        }

        protected override void ToolMaintenancesSync()
        {
        }

        protected override void ToolParentChildsSync()
        {
        }

        protected override void ToolsSync()
        {
        }

        protected override void ToolStatusSync()
        {
        }
    }
}
