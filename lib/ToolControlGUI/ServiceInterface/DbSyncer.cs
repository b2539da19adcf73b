using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Common;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.ServiceInterface
{
    /// <summary>
    /// Reads records from the service's database stream (IFileStreamService.PullDbStream): each
    /// request names a kind of record (<see cref="DbStreamDataTypes"/>) and a key, and the stream
    /// holds the records as a list serialized with the DataContractSerializer.
    /// <see cref="SyncWithService"/> copies the service's records into a local database one step
    /// at a time; this class copies the site-wide records (customizations, locations, employees,
    /// devices) and leaves the other steps to the syncers of the devices, which override them.
    /// The Stream* methods fetch single answers through the display's stream interface.
    /// </summary>
    public class DbSyncer
    {
        /// <summary>The kind of record each data type streams.</summary>
        private static readonly Dictionary<DbStreamDataTypes, Type> RecordTypes = new Dictionary<DbStreamDataTypes, Type>
        {
            { DbStreamDataTypes.Batteries_AtLocation, typeof(WcfBattery) },
            { DbStreamDataTypes.Customization, typeof(WcfCustomization) },
            { DbStreamDataTypes.CustomizationEmployeesRelation, typeof(WcfCustomizationRelation) },
            { DbStreamDataTypes.CustomizationLocationsRelation, typeof(WcfCustomizationRelation) },
            { DbStreamDataTypes.Device, typeof(WcfDevice) },
            { DbStreamDataTypes.DeviceParameters_AtLocation, typeof(WcfParameter) },
            { DbStreamDataTypes.Devices, typeof(WcfDevice) },
            { DbStreamDataTypes.DrawerData, typeof(WcfDrawerData) },
            { DbStreamDataTypes.Employee, typeof(WcfEmployee) },
            { DbStreamDataTypes.IssuedTools_AtLocation, typeof(WcfIssuedTool) },
            { DbStreamDataTypes.Location, typeof(WcfLocation) },
            { DbStreamDataTypes.Pallets_AtLocation, typeof(WcfPallet) },
            { DbStreamDataTypes.PocketSignatures_AtLocation, typeof(WcfPocketSignature) },
            { DbStreamDataTypes.Pockets_AtLocation, typeof(WcfPocket) },
            { DbStreamDataTypes.Rois_AtLocation, typeof(WcfRoi) },
            { DbStreamDataTypes.ToolMaintenance_AtLocation, typeof(WcfToolMaintenance) },
            { DbStreamDataTypes.ToolParentChilds_AtLocation, typeof(WcfToolsParentChild) },
            { DbStreamDataTypes.ToolStatus_AtLocation, typeof(WcfToolStatus) },
            { DbStreamDataTypes.Tools_AtLocation, typeof(WcfTool) },
            { DbStreamDataTypes.ToolDisplays_IssuedToolLockOut, typeof(WcfToolDisplay) },
            { DbStreamDataTypes.ToolDisplays_DropOffCandidates, typeof(WcfToolDisplay) },
            { DbStreamDataTypes.ToolProcessHistory, typeof(WcfToolProcessHistory) },
        };

        protected readonly IDisplayManagerInfo mInfo;

        /// <summary>What the sync did, written to the log when it ends.</summary>
        protected readonly StringBuilder mLog = new StringBuilder();

        /// <summary>
        /// Whether the database written is the service's own copy, whose changes are logged as
        /// changes; false for a device's local database, which takes the service's records as
        /// they are.
        /// </summary>
        protected readonly bool mUseServiceDb;

        /// <summary>The database being written, during <see cref="SyncWithService"/>.</summary>
        protected DbConnection mDbConnection;

        private IFileStreamService mStreamService;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display whose stream interface the Stream* methods use.</param>
        /// <param name="useServiceDb">See <see cref="mUseServiceDb"/>.</param>
        public DbSyncer(IDisplayManagerInfo info, bool useServiceDb = false)
        {
            mInfo = info;
            mUseServiceDb = useServiceDb;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Copies the service's records into the database, step by step (customizations, locations,
        /// employees, devices and their parameters, batteries, pallets, pockets and their
        /// signatures, drawers, ROIs, tools with their statuses, maintenance, issues and kits,
        /// then what only the service keeps). Writes through the caller's open connection, in the
        /// caller's transaction; the first failing step throws and ends the sync.
        /// </summary>
        public void SyncWithService(IFileStreamService streamService, DbConnection dbConnection)
        {
            mStreamService = streamService ?? throw new ToolControlException(
                                 new ConditionInfo(ConditionCodes.HandleProxyNotAvailable, ConditionLocations.ServiceConnection, "No stream service to sync from"));
            mDbConnection = dbConnection;
            mLog.Clear();
            mLog.Append($"{GetType().Name}: ");
            try
            {
                ServiceParametersSync();
                CustomizationSync();
                LocationsSync();
                EmployeesSync();
                DevicesSync();
                DeviceParameterSync();
                BatteriesSync();
                PalletsSync();
                PocketsSync();
                PocketSignaturesSync();
                DrawerDataSync();
                ROIsSync();
                ToolsSync();
                ToolStatusSync();
                ToolMaintenancesSync();
                IssuedToolsSync();
                ToolParentChildsSync();
                NotificationsSync();
                ReportsSync();
                ScheduledReportsSync();
                mLog.Append("done");
            }
            finally
            {
                Log.Write(mLog.ToString());
                mDbConnection = null;
                mStreamService = null;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tools issued to the employee that lock the employee out (past due or otherwise barred).</summary>
        public List<WcfToolDisplay> StreamWcfToolDisplay_IssuedToolLockOut(int employeeId)
        {
            return ReadRequest<WcfToolDisplay>(DisplayStreamService(), new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.ToolDisplays_IssuedToolLockOut,
                DataKey = employeeId
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tools the employee may drop off, as the logged-in employee may see them.</summary>
        public List<WcfToolDisplay> StreamWcfToolDisplay_DropOffCandidates(int targetEmployeeId, int currentEmployeeId)
        {
            return ReadRequest<WcfToolDisplay>(DisplayStreamService(), new WcfDbStreamRequest
            {
                DataType = DbStreamDataTypes.ToolDisplays_DropOffCandidates,
                DataKey = targetEmployeeId,
                DataKey2 = currentEmployeeId
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The one record of kind <typeparamref name="T"/> with the key; null when the service has none.</summary>
        public T StreamItem<T>(int key) where T : class
        {
            DbStreamDataTypes dataType = RecordTypes.Where(rt => rt.Value == typeof(T)).Select(rt => (DbStreamDataTypes?)rt.Key).FirstOrDefault()
                                         ?? throw new NotSupportedException($"No stream of {typeof(T).Name} records");
            return ReadRequest<T>(DisplayStreamService(), new WcfDbStreamRequest { DataType = dataType, DataKey = key }).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>All records of the kind (key 0).</summary>
        protected List<T> DeserializeStreamRequest<T>(DbStreamDataTypes dataType)
        {
            return DeserializeStreamRequest<T>(new WcfDbStreamRequest { DataType = dataType });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The records of the kind with the key.</summary>
        protected List<T> DeserializeStreamRequest<T>(DbStreamDataTypes dataType, int dataKey)
        {
            return DeserializeStreamRequest<T>(new WcfDbStreamRequest { DataType = dataType, DataKey = dataKey });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The records the request names, from the stream of the sync.</summary>
        protected List<T> DeserializeStreamRequest<T>(WcfDbStreamRequest request)
        {
            return ReadRequest<T>(SyncStreamService(), request);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The records the request names, as a List of the kind's record type.</summary>
        protected object DeserializeStreamRequest(WcfDbStreamRequest request)
        {
            MethodInfo read = typeof(DbSyncer).GetMethod(nameof(ReadRequest), BindingFlags.NonPublic | BindingFlags.Static)
                                              .MakeGenericMethod(RecordType(request.DataType));
            try
            {
                return read.Invoke(null, new object[] { SyncStreamService(), request });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                throw ex.InnerException;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Writes the records one by one through the database object's Add method for their type;
        /// nothing for a null list.
        /// </summary>
        protected void WriteItemsToDbBulk<T>(IEnumerable<T> items, object db)
        {
            if (items == null)
            {
                mLog.Append("(none) ");
                return;
            }
            MethodInfo add = db.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                               .FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1 &&
                                                    m.GetParameters()[0].ParameterType.IsAssignableFrom(typeof(T)))
                             ?? throw new NotSupportedException($"{db.GetType().Name} cannot add {typeof(T).Name} records");
            int count = 0;
            foreach (T item in items)
            {
                try
                {
                    add.Invoke(db, new object[] { item });
                }
                catch (TargetInvocationException ex) when (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
                count++;
            }
            mLog.Append($"{count} ");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Says what the sync is doing now.</summary>
        protected virtual void SynchronizationStatusUpdated(string status)
        {
            Log.Write($"{GUIStrings.Synchronization}: {status}");
        }

        //---------------------------------------------------------------------------------------------
        // The steps. This class copies what every site shares; the rest is for the device syncers.

        protected virtual void ServiceParametersSync()
        {
            NotCopied(nameof(ServiceParametersSync));
        }

        protected virtual void CustomizationSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Customization);
            mLog.Append("CustomizationSync ");
            WriteItemsToDbBulk(DeserializeStreamRequest<WcfCustomization>(DbStreamDataTypes.Customization), new CustomizationDb(mDbConnection, mUseServiceDb));
        }

        protected virtual void LocationsSync()
        {
            SynchronizationStatusUpdated(EnumStrings.HotLinkTargetTypes_LocationsTab);
            mLog.Append("LocationsSync ");
            WriteItemsToDbBulk(DeserializeStreamRequest<WcfLocation>(DbStreamDataTypes.Location), new LocationDb(mDbConnection, mUseServiceDb));
        }

        protected virtual void EmployeesSync()
        {
            SynchronizationStatusUpdated(EnumStrings.HotLinkTargetTypes_EmployeesTab);
            mLog.Append("EmployeesSync ");
            WriteItemsToDbBulk(DeserializeStreamRequest<WcfEmployee>(DbStreamDataTypes.Employee), new EmployeeDb(mDbConnection, mUseServiceDb));
        }

        protected virtual void DevicesSync()
        {
            SynchronizationStatusUpdated(GUIStrings.Devices);
            mLog.Append("DevicesSync ");
            WriteItemsToDbBulk(DeserializeStreamRequest<WcfDevice>(DbStreamDataTypes.Devices), new DeviceDb(mDbConnection));
        }

        protected virtual void DeviceParameterSync()
        {
            NotCopied(nameof(DeviceParameterSync));
        }

        protected virtual void BatteriesSync()
        {
            NotCopied(nameof(BatteriesSync));
        }

        protected virtual void PalletsSync()
        {
            NotCopied(nameof(PalletsSync));
        }

        protected virtual void PocketsSync()
        {
            NotCopied(nameof(PocketsSync));
        }

        protected virtual void PocketSignaturesSync()
        {
            NotCopied(nameof(PocketSignaturesSync));
        }

        protected virtual void DrawerDataSync()
        {
            NotCopied(nameof(DrawerDataSync));
        }

        protected virtual void ROIsSync()
        {
            NotCopied(nameof(ROIsSync));
        }

        protected virtual void ToolsSync()
        {
            NotCopied(nameof(ToolsSync));
        }

        protected virtual void ToolStatusSync()
        {
            NotCopied(nameof(ToolStatusSync));
        }

        protected virtual void ToolMaintenancesSync()
        {
            NotCopied(nameof(ToolMaintenancesSync));
        }

        protected virtual void IssuedToolsSync()
        {
            NotCopied(nameof(IssuedToolsSync));
        }

        protected virtual void ToolParentChildsSync()
        {
            NotCopied(nameof(ToolParentChildsSync));
        }

        protected virtual void NotificationsSync()
        {
            NotCopied(nameof(NotificationsSync));
        }

        protected virtual void ReportsSync()
        {
            NotCopied(nameof(ReportsSync));
        }

        protected virtual void ScheduledReportsSync()
        {
            NotCopied(nameof(ScheduledReportsSync));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Reads the records of a request: the stream holds a List of the record type written by
        /// the DataContractSerializer. A fault of the service comes back as a ToolControlException.
        /// </summary>
        private static List<T> ReadRequest<T>(IFileStreamService streamService, WcfDbStreamRequest request)
        {
            Type expected = RecordType(request.DataType);
            if (!typeof(T).IsAssignableFrom(expected))
            {
                throw new ArgumentException($"{request.DataType} streams {expected.Name} records, not {typeof(T).Name}");
            }
            using (Stream stream = ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() => streamService.PullDbStream(request)))
            {
                if (stream == null)
                {
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.ServiceError, ConditionLocations.ServiceConnection,
                                                                     $"No stream for {request.LogInfo()}"));
                }
                return ReadRecords<T>(stream);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The records of a database stream (a List of <typeparamref name="T"/>, DataContractSerializer XML).</summary>
        public static List<T> ReadRecords<T>(Stream stream)
        {
            var serializer = new DataContractSerializer(typeof(List<T>));
            return (List<T>)serializer.ReadObject(stream) ?? new List<T>();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Writes records as a database stream holds them (the service's side of <see cref="ReadRecords{T}"/>).</summary>
        public static void WriteRecords<T>(Stream stream, IEnumerable<T> records)
        {
            var serializer = new DataContractSerializer(typeof(List<T>));
            serializer.WriteObject(stream, records.ToList());
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The record type a data type streams.</summary>
        public static Type RecordType(DbStreamDataTypes dataType)
        {
            return RecordTypes.TryGetValue(dataType, out Type type)
                ? type
                : throw new NotSupportedException($"Unknown database stream {dataType}");
        }

        //---------------------------------------------------------------------------------------------
        private IFileStreamService SyncStreamService()
        {
            return mStreamService ?? DisplayStreamService();
        }

        //---------------------------------------------------------------------------------------------
        private IFileStreamService DisplayStreamService()
        {
            return mInfo?.StreamInterface ?? throw new ToolControlException(
                       new ConditionInfo(ConditionCodes.ServiceUnavailable, ConditionLocations.ServiceConnection, GUIStrings.ServiceConnectionRequired));
        }

        //---------------------------------------------------------------------------------------------
        private void NotCopied(string step)
        {
            mLog.Append($"{step}: not copied; ");
        }
    }
}
