using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Reads and writes the training and scan state of the drawers (table DrawerData, one row per
    /// drawer), and gathers the tool conditions the drawer display shows. Works on the connection it
    /// is given and never closes it.
    /// </summary>
    public class DrawerDataDb
    {
        private const string SELECT_DRAWER = "SELECT DrawerNumber, ValidCameraTraining, ValidSignatureTraining, BadScan, BadScanDateTime FROM DrawerData";

        /// <summary>The tool conditions <see cref="RefreshDrawerStates"/> sets, on a tool t, in its order.</summary>
        private static readonly string[] TOOL_CONDITIONS =
        {
            "EXISTS (SELECT 1 FROM IssuedTools i WHERE i.ToolID = t.ID AND i.LocationID IS NULL)",
            "EXISTS (SELECT 1 FROM IssuedTools i WHERE i.ToolID = t.ID AND i.LocationID IS NOT NULL)",
            "EXISTS (SELECT 1 FROM ToolStatus s WHERE s.ToolID = t.ID AND s.StatusID IN (@needsConfirm, @needsVerified))",
            "EXISTS (SELECT 1 FROM ToolStatus s WHERE s.ToolID = t.ID AND s.StatusID NOT IN (@needsConfirm, @needsVerified))",
            "EXISTS (SELECT 1 FROM IssuedTools i WHERE i.ToolID = t.ID AND i.LocationID IS NULL AND i.EmployeeID = @employeeId)",
            "EXISTS (SELECT 1 FROM IssuedTools i WHERE i.ToolID = t.ID AND i.LocationID IS NOT NULL AND i.EmployeeID = @employeeId)",
            "EXISTS (SELECT 1 FROM ToolStatus s WHERE s.ToolID = t.ID AND s.StatusID IN (@needsConfirm, @needsVerified) AND s.EmployeeID = @employeeId)",
            "EXISTS (SELECT 1 FROM ToolStatus s WHERE s.ToolID = t.ID AND s.StatusID NOT IN (@needsConfirm, @needsVerified) AND s.EmployeeID = @employeeId)",
        };

        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        public DrawerDataDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The drawer's row, or null when the drawer has none yet.</summary>
        public WcfDrawerData GetByDrawerNumber(int drawerNumber)
        {
            return DeviceDbSql.Query(mConnection, SELECT_DRAWER + " WHERE DrawerNumber = @drawer", ReadDrawer,
                ("@drawer", SqlDbType.Int, drawerNumber)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every drawer's row, by drawer number.</summary>
        public List<WcfDrawerData> GetListOfAll()
        {
            return DeviceDbSql.Query(mConnection, SELECT_DRAWER + " ORDER BY DrawerNumber", ReadDrawer);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the drawer's row (a row the drawer had is replaced).</summary>
        public void Add(WcfDrawerData drawerData)
        {
            DeviceDbSql.Execute(mConnection,
                @"INSERT OR REPLACE INTO DrawerData (DrawerNumber, ValidCameraTraining, ValidSignatureTraining, BadScan, BadScanDateTime)
                  VALUES (@drawer, @validCamera, @validSignature, @badScan, @badScanDateTime)",
                Parameters(drawerData));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Overwrites the drawer's row.</summary>
        public void Update(WcfDrawerData drawerData)
        {
            DeviceDbSql.Execute(mConnection,
                @"UPDATE DrawerData SET ValidCameraTraining = @validCamera, ValidSignatureTraining = @validSignature,
                  BadScan = @badScan, BadScanDateTime = @badScanDateTime
                  WHERE DrawerNumber = @drawer",
                Parameters(drawerData));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the drawer's row and records it in the pending updates of the location, for the service.</summary>
        public void AddWithPendingUpdate(WcfDrawerData drawerData, int deviceLocationId)
        {
            Add(drawerData);
            DeviceDbSql.QueuePendingUpdate(mConnection, PendingUpdateTypes.DrawerUpdate, drawerData.DrawerNumber, deviceLocationId);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Overwrites the drawer's row and records it in the pending updates of the location, for the service.</summary>
        public void UpdateWithPendingUpdate(WcfDrawerData drawerData, int deviceLocationId)
        {
            Update(drawerData);
            DeviceDbSql.QueuePendingUpdate(mConnection, PendingUpdateTypes.DrawerUpdate, drawerData.DrawerNumber, deviceLocationId);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Sets, on each drawer of the display, whether it is trained and the conditions of the tools
        /// in its pockets: issued (to an employee, or out to a location), waiting for a confirm or a
        /// verify, or alerted by another status; the same for the employee's own tools (issued to
        /// the employee, statuses the employee set); and whether the employee is a valid (logged in)
        /// one. Open and scan state are left as they are.
        /// </summary>
        public void RefreshDrawerStates(IEnumerable<DrawerStateDisplay> drawerStates, int employeeId)
        {
            Dictionary<int, bool> trained = GetListOfAll().ToDictionary(d => d.DrawerNumber, d => d.ValidCameraTraining && d.ValidSignatureTraining);
            Dictionary<int, bool[]> conditions = ReadToolConditions(employeeId);

            foreach (DrawerStateDisplay drawer in drawerStates)
            {
                drawer.IsTrained = trained.TryGetValue(drawer.Id, out bool isTrained) && isTrained;
                drawer.EmployeeIsValid = employeeId >= 0;
                if (!conditions.TryGetValue(drawer.Id, out bool[] c))
                {
                    c = new bool[TOOL_CONDITIONS.Length];
                }
                drawer.HasIssuedTools = c[0];
                drawer.HasIssuedToolsManagedOutOfBox = c[1];
                drawer.HasNeedsVerifyOrConfirmTools = c[2];
                drawer.HasAlertedTool = c[3];
                drawer.EmployeeHasIssuedTools = c[4];
                drawer.EmployeeHasIssuedToolsManagedOutOfBox = c[5];
                drawer.EmployeeHasNeedsVerifyOrConfirmTools = c[6];
                drawer.EmployeeHasAlertedTool = c[7];
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Per drawer: whether any of its (not deactivated) tools meets each of <see cref="TOOL_CONDITIONS"/>.</summary>
        private Dictionary<int, bool[]> ReadToolConditions(int employeeId)
        {
            string columns = string.Join(", ", TOOL_CONDITIONS.Select(c => $"MAX(CASE WHEN {c} THEN 1 ELSE 0 END)"));
            var result = new Dictionary<int, bool[]>();
            using (DbCommand command = DeviceDbSql.Command(mConnection,
                $"SELECT p.Drawer, {columns} FROM Pockets p JOIN Tools t ON t.PocketID = p.ID WHERE t.Deactivated = 0 GROUP BY p.Drawer",
                ("@employeeId", SqlDbType.Int, employeeId),
                ("@needsConfirm", SqlDbType.Int, (int)ToolStatuses.NeedsConfirm),
                ("@needsVerified", SqlDbType.Int, (int)ToolStatuses.NeedsVerified)))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var values = new bool[TOOL_CONDITIONS.Length];
                    for (int i = 0; i < values.Length; i++)
                    {
                        values[i] = Convert.ToInt64(reader.GetValue(i + 1)) != 0;
                    }
                    result[Convert.ToInt32(reader.GetValue(0))] = values;
                }
            }
            return result;
        }

        //---------------------------------------------------------------------------------------------
        private static WcfDrawerData ReadDrawer(DbDataReader reader)
        {
            return new WcfDrawerData(DeviceDbSql.GetInt(reader, "DrawerNumber"))
            {
                ValidCameraTraining = DeviceDbSql.GetBool(reader, "ValidCameraTraining"),
                ValidSignatureTraining = DeviceDbSql.GetBool(reader, "ValidSignatureTraining"),
                BadScan = DeviceDbSql.GetBool(reader, "BadScan"),
                BadScanDateTime = DeviceDbSql.GetUtcDate(reader, "BadScanDateTime"),
            };
        }

        //---------------------------------------------------------------------------------------------
        private static (string, SqlDbType, object)[] Parameters(WcfDrawerData drawerData)
        {
            return new (string, SqlDbType, object)[]
            {
                ("@drawer", SqlDbType.Int, drawerData.DrawerNumber),
                ("@validCamera", SqlDbType.Bit, drawerData.ValidCameraTraining ? 1 : 0),
                ("@validSignature", SqlDbType.Bit, drawerData.ValidSignatureTraining ? 1 : 0),
                ("@badScan", SqlDbType.Bit, drawerData.BadScan ? 1 : 0),
                ("@badScanDateTime", SqlDbType.NVarChar, DeviceDbSql.UniversalText(drawerData.BadScanDateTime)),
            };
        }
    }
}
