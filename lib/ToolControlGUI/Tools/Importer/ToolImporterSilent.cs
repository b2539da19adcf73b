using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlGUI.Employees;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools.Importer
{
    /// <summary>
    /// Imports a tool file written by <see cref="ToolExporter"/> without asking anything: each tool
    /// the display's database knows is made active again at the location (its home kept unless one
    /// is given); a tool it does not know is added with its part number. Then each tool is put back
    /// in its kit: the kit named in the file when that kit is in the file too, otherwise the kit
    /// given (when one is). The changes are saved by the display's employee and queued for the
    /// service.
    /// </summary>
    public class ToolImporterSilent
    {
        private readonly int mLocationId;
        private readonly IDisplayManagerInfo mInfo;
        private readonly int? mParentToolId;
        private readonly int? mLocationGenericId;
        private readonly int? mHomeLocationId;
        private readonly string mFilePath;

        //---------------------------------------------------------------------------------------------
        /// <param name="locationId">The location the tools are imported to.</param>
        /// <param name="info">The display (its database, employee and events) the import runs for.</param>
        /// <param name="parentToolId">The kit of the tools whose kit is not in the file; null for none.</param>
        /// <param name="locationGenericId">Where in that kit the tools go when the file says nowhere; null for anywhere.</param>
        /// <param name="homeLocationId">The home of the tools imported; null keeps a known tool's home (a new one's is the location).</param>
        /// <param name="filePath">The file.</param>
        public ToolImporterSilent(int locationId, IDisplayManagerInfo info, int? parentToolId, int? locationGenericId, int? homeLocationId, string filePath)
        {
            mLocationId = locationId;
            mInfo = info;
            mParentToolId = parentToolId;
            mLocationGenericId = locationGenericId;
            mHomeLocationId = homeLocationId;
            mFilePath = filePath;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Imports the file (see the class); returns how many tools were imported.</summary>
        public int StartImportProcess()
        {
            List<Row> rows = ToolExporter.Parse(File.ReadAllText(mFilePath))
                .Where(fields => !string.Equals(fields[0], "ToolID", StringComparison.OrdinalIgnoreCase))
                .Select(Row.From)
                .ToList();
            if (rows.Count == 0)
            {
                Log.Write($"Tool file {mFilePath} holds no tools");
                return 0;
            }

            // The tools first, so that every tool has its ID here when the kits are put together.
            Dictionary<int, WcfTool> known = DisplayDbReader.Read(mInfo, connection =>
            {
                var getter = new WcfToolGetter(connection);
                return rows.Select(r => getter.GetByPrimaryKey(r.ToolId)).Where(t => t != null).GroupBy(t => t.ID).ToDictionary(g => g.Key, g => g.First());
            }) ?? new Dictionary<int, WcfTool>();
            var toolUpdates = rows.Select(row => (Row: row, Update: ToolUpdate(row, known.TryGetValue(row.ToolId, out WcfTool tool) ? tool : null))).ToList();
            Save(toolUpdates.Select(u => u.Update).ToList());
            Dictionary<int, int> newIds = toolUpdates.ToDictionary(u => u.Row.ToolId, u => u.Update.Id);

            // Then the kits: the members each kit has already, with the tools of the file.
            var members = new Dictionary<int, List<WcfToolsParentChild>>();
            foreach (Row row in rows)
            {
                int? parentId = row.ParentToolId.HasValue && newIds.TryGetValue(row.ParentToolId.Value, out int newParentId) ? newParentId : mParentToolId;
                if (!parentId.HasValue)
                {
                    continue;
                }
                if (!members.TryGetValue(parentId.Value, out List<WcfToolsParentChild> list))
                {
                    list = DisplayDbReader.Read(mInfo, connection => new WcfToolsParentChildGetter(connection).FilterByParentId(parentId.Value)) ?? new List<WcfToolsParentChild>();
                    members[parentId.Value] = list;
                }
                int childId = newIds[row.ToolId];
                list.RemoveAll(m => m.ChildId == childId);
                list.Add(new WcfToolsParentChild { ParentId = parentId.Value, ChildId = childId, LocationGenericsId = row.LocationGenericId ?? mLocationGenericId });
            }
            Save(members.Select(kit => new WcfToolChangeUpdate(kit.Key, kitTools: kit.Value.ToArray())).ToList());

            Log.Write($"Imported {rows.Count} tools from {Path.GetFileName(mFilePath)} to location {mLocationId} ({members.Count} kits)");
            return rows.Count;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The change that imports the row: the known tool active at the location, or a new tool.</summary>
        private WcfToolChangeUpdate ToolUpdate(Row row, WcfTool known)
        {
            if (known != null)
            {
                known.Deactivated = false;
                known.DeviceLocationID = mLocationId;
                known.HomeLocationID = mHomeLocationId ?? known.HomeLocationID;
                return new WcfToolChangeUpdate(known.ID, known);
            }
            var tool = new WcfTool
            {
                MasterToolID = row.MasterToolId,
                HomeLocationID = mHomeLocationId ?? mLocationId,
                DeviceLocationID = mLocationId,
                SerialNumber = row.SerialNumber,
                CustomerID = row.CustomerId,
                User01 = row.User01,
                User02 = row.User02,
                Quantity = row.Quantity > 0 ? row.Quantity : 1m
            };
            return new WcfToolChangeUpdate(0, tool,
                newToolMasterInfo: new WcfNewToolMasterInfo(0, row.PartNumber, row.Description, row.MasterToolId, row.IssueBehavior, null));
        }

        //---------------------------------------------------------------------------------------------
        private void Save(List<WcfToolChangeUpdate> updates)
        {
            if (updates.Count == 0)
            {
                return;
            }
            if (mInfo?.DbConnectionString == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.DbFileDoesNotExist, ConditionLocations.UpdateDatabase, "No database to import tools to"));
            }
            new ToolChangeLocalUpdater(updates, mLocationId, mInfo.UserDefinedFieldCache)
                .Execute(mInfo.CurrentEmployee?.Id ?? EmployeeDefaults.EmployeeLocked.Id, mInfo.EventManager, mInfo.DbConnectionString);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A line of the file.</summary>
        private sealed class Row
        {
            public int ToolId;
            public int? ParentToolId;
            public int MasterToolId;
            public string PartNumber;
            public string Description;
            public IssueBehavior IssueBehavior;
            public string SerialNumber;
            public string CustomerId;
            public string User01;
            public string User02;
            public decimal Quantity;
            public int? LocationGenericId;

            public static Row From(List<string> fields)
            {
                string Field(int index) => index < fields.Count && fields[index].Length > 0 ? fields[index] : null;
                int? Int(int index) => int.TryParse(Field(index), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : (int?)null;
                return new Row
                {
                    ToolId = Int(ToolCsvColumns.ToolId) ?? 0,
                    ParentToolId = Int(ToolCsvColumns.ParentToolId),
                    MasterToolId = Int(ToolCsvColumns.MasterToolId) ?? 0,
                    PartNumber = Field(ToolCsvColumns.PartNumber),
                    Description = Field(ToolCsvColumns.Description),
                    IssueBehavior = (IssueBehavior)(Int(ToolCsvColumns.IssueBehavior) ?? 0),
                    SerialNumber = Field(ToolCsvColumns.SerialNumber),
                    CustomerId = Field(ToolCsvColumns.CustomerId),
                    User01 = Field(ToolCsvColumns.User01),
                    User02 = Field(ToolCsvColumns.User02),
                    Quantity = decimal.TryParse(Field(ToolCsvColumns.Quantity), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal quantity) ? quantity : 1m,
                    LocationGenericId = Int(ToolCsvColumns.LocationGenericId)
                };
            }
        }
    }
}
