using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>
    /// What tool lines look up besides the tool itself: status types, employees, master
    /// maintenances and the titles of the tools' user-defined fields. Everything is read when the
    /// cache is made, so it can be used after its connection is closed; home locations are added
    /// as tool lines are read.
    /// </summary>
    public class ToolDisplayCache
    {
        private readonly Dictionary<int, WcfStatusType> mStatusTypes;
        private readonly Dictionary<int, WcfEmployee> mEmployees;
        private readonly Dictionary<int, WcfMasterMaintenance> mMasterMaintenances;
        private readonly Dictionary<int, WcfLocation> mLocations = new Dictionary<int, WcfLocation>();
        private readonly object mLocationsLock = new object();

        /// <summary>Every status type, by ID.</summary>
        public IReadOnlyList<WcfStatusType> StatusTypes { get; }

        /// <summary>The title of the tools' first user-defined field (User01), or null.</summary>
        public string UserDefinedFieldTitle01 { get; }

        /// <summary>The title of the tools' second user-defined field (User02), or null.</summary>
        public string UserDefinedFieldTitle02 { get; }

        /// <summary>The header of the main column of tool lists, in the current language.</summary>
        public Func<string> PrimaryHeaderGetter { get; } = () => GUIStrings.Tool;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">The open connection to read through (left open).</param>
        /// <param name="udfCache">The user-defined fields, for the tool field titles.</param>
        public ToolDisplayCache(DbConnection connection, IUserDefinedFieldCacheProvider udfCache)
        {
            List<WcfStatusType> statusTypes = DeviceDbSql.Query(connection, "SELECT ID, Name, ReturnClearPrompt FROM StatusTypes ORDER BY ID",
                reader => new WcfStatusType
                {
                    Id = DeviceDbSql.GetInt(reader, "ID"),
                    Name = DeviceDbSql.GetString(reader, "Name"),
                    ReturnClearPrompt = DeviceDbSql.GetBool(reader, "ReturnClearPrompt"),
                });
            mStatusTypes = statusTypes.ToDictionary(s => s.Id);
            StatusTypes = statusTypes;

            mEmployees = new EmployeeDb(connection, false).GetListOfAll().GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First());

            mMasterMaintenances = DeviceDbSql.Query(connection, "SELECT ID, MasterToolID, MaintenanceTypeID, WarningDays FROM MasterMaintenance",
                                                     reader => new WcfMasterMaintenance
                                                     {
                                                         Id = DeviceDbSql.GetInt(reader, "ID"),
                                                         MasterToolId = DeviceDbSql.GetInt(reader, "MasterToolID"),
                                                         MaintenanceTypeId = DeviceDbSql.GetInt(reader, "MaintenanceTypeID"),
                                                         WarningDays = DeviceDbSql.GetInt(reader, "WarningDays"),
                                                     })
                                              .ToDictionary(m => m.Id);

            IReadOnlyList<WcfUserDefinedField> toolFields = udfCache?.GetUserDefinedFieldCache(UserDefinedFieldTargets.Toolbox);
            UserDefinedFieldTitle01 = toolFields?.ElementAtOrDefault(0)?.Name;
            UserDefinedFieldTitle02 = toolFields?.ElementAtOrDefault(1)?.Name;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The status type of that ID; one named after the ToolStatuses value when the device does not know it.</summary>
        internal WcfStatusType GetStatusType(int statusId)
        {
            return mStatusTypes.TryGetValue(statusId, out WcfStatusType statusType)
                ? statusType
                : new WcfStatusType { Id = statusId, Name = ((ToolStatuses)statusId).ToString() };
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The employee of that ID (one with only its ID when the device does not know it), or null for none.</summary>
        internal WcfEmployee GetEmployee(int? employeeId)
        {
            if (!employeeId.HasValue)
            {
                return null;
            }
            return mEmployees.TryGetValue(employeeId.Value, out WcfEmployee employee) ? employee : new WcfEmployee { Id = employeeId.Value };
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The master maintenance of that ID (one with only its ID when the device does not know it).</summary>
        internal WcfMasterMaintenance GetMasterMaintenance(int masterMaintenanceId)
        {
            return mMasterMaintenances.TryGetValue(masterMaintenanceId, out WcfMasterMaintenance masterMaintenance)
                ? masterMaintenance
                : new WcfMasterMaintenance { Id = masterMaintenanceId };
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The location of that ID as read so far, or null.</summary>
        internal WcfLocation GetLocation(int locationId)
        {
            lock (mLocationsLock)
            {
                return mLocations.TryGetValue(locationId, out WcfLocation location) ? location : null;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads the location through the connection unless it was read already.</summary>
        internal void LoadLocation(DbConnection connection, int locationId)
        {
            lock (mLocationsLock)
            {
                if (!mLocations.ContainsKey(locationId))
                {
                    WcfLocation location = new WcfLocationGetter(connection).GetByPrimaryKey(locationId);
                    if (location != null)
                    {
                        mLocations[locationId] = location;
                    }
                }
            }
        }
    }
}
