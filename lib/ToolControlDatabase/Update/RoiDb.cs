using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Common;
using ToolControlDatabase.Getters;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Reads and writes the regions of interest (table ROIs). For audits it lists, per drawer, the
    /// tools to confirm (Tools in the drawer's Pockets, with IssuedTools, ToolStatus or
    /// ToolMaintenance rows) with the region of each tool's pocket. Works on the connection it is
    /// given and never closes it.
    /// </summary>
    public class RoiDb
    {
        /// <summary>Tool id and region of the non-deactivated tools in the pockets of drawer @drawer; a filter on t follows.</summary>
        private const string SELECT_DRAWER_TOOLS =
            "SELECT t.ID AS ToolID, r.ID, r.X, r.Y, r.Width, r.Height FROM ROIs r JOIN Pockets p ON p.ROIID = r.ID JOIN Tools t ON t.PocketID = p.ID "
          + "WHERE p.Drawer = @drawer AND t.Deactivated = 0 AND ";

        private const string ORDER_BY_POCKET = " ORDER BY p.ID, t.ID";

        private readonly DbConnection mConnection;
        private readonly bool mLogChanges;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        public RoiDb(DbConnection connection)
            : this(connection, false)
        {
        }

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        /// <param name="logChanges">True to write each added or changed region to the program log.</param>
        public RoiDb(DbConnection connection, bool logChanges)
        {
            mConnection = connection;
            mLogChanges = logChanges;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The drawer's tools that are issued, with their regions.</summary>
        public List<(int, WcfRoi)> GetListIssuedForDrawer(int drawerNumber)
        {
            return ReadTools("EXISTS (SELECT 1 FROM IssuedTools i WHERE i.ToolID = t.ID)", new List<(string, SqlDbType, object)>(), drawerNumber);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The drawer's tools with a maintenance of one of the maintenance types (any maintenance
        /// when no type is given), with their regions.
        /// </summary>
        public List<(int, WcfRoi)> GetListMaintenancedForDrawer(int drawerNumber, int[] maintenanceTypeIds)
        {
            var parameters = new List<(string, SqlDbType, object)>();
            string ofType = maintenanceTypeIds.Length == 0 ? "" : " AND mm.MaintenanceTypeID IN " + DeviceDbSql.InList(maintenanceTypeIds, "type", parameters);
            return ReadTools("EXISTS (SELECT 1 FROM ToolMaintenance m JOIN MasterMaintenance mm ON mm.ID = m.MasterMaintenanceID WHERE m.ToolID = t.ID" + ofType + ")",
                parameters, drawerNumber);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The drawer's tools with an alerting status (any status but the wait for a confirm or a
        /// verify), with their regions.
        /// </summary>
        public List<(int, WcfRoi)> GetListAlertedForDrawer(int drawerNumber)
        {
            var parameters = new List<(string, SqlDbType, object)>
            {
                ("@needsConfirm", SqlDbType.Int, (int)ToolStatuses.NeedsConfirm),
                ("@needsVerified", SqlDbType.Int, (int)ToolStatuses.NeedsVerified),
            };
            return ReadTools("EXISTS (SELECT 1 FROM ToolStatus s WHERE s.ToolID = t.ID AND s.StatusID NOT IN (@needsConfirm, @needsVerified))",
                parameters, drawerNumber);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The drawer's tools with a status of one of the status types (any status when no type is
        /// given), with their regions.
        /// </summary>
        public List<(int, WcfRoi)> GetListStatusedForDrawer(int drawerNumber, int[] statusTypeIds)
        {
            var parameters = new List<(string, SqlDbType, object)>();
            string ofType = statusTypeIds.Length == 0 ? "" : " AND s.StatusID IN " + DeviceDbSql.InList(statusTypeIds, "type", parameters);
            return ReadTools("EXISTS (SELECT 1 FROM ToolStatus s WHERE s.ToolID = t.ID" + ofType + ")", parameters, drawerNumber);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the region under its own id (a region of that id is replaced).</summary>
        public void Add(WcfRoi roi)
        {
            DeviceDbSql.Execute(mConnection, "INSERT OR REPLACE INTO ROIs (ID, X, Y, Width, Height) VALUES (@id, @x, @y, @width, @height)", Parameters(roi));
            if (mLogChanges)
            {
                Log.Write($"ROI added: {roi.ID} ({roi.X}, {roi.Y}) {roi.Width}x{roi.Height}");
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Moves and sizes the region of that id to the rectangle given; false when there is none.</summary>
        internal bool UpdateRectangle(WcfRoi roi)
        {
            int rows = DeviceDbSql.Execute(mConnection, "UPDATE ROIs SET X = @x, Y = @y, Width = @width, Height = @height WHERE ID = @id", Parameters(roi));
            if (mLogChanges)
            {
                Log.Write($"ROI changed: {roi.ID} ({roi.X}, {roi.Y}) {roi.Width}x{roi.Height}");
            }
            return rows > 0;
        }

        //---------------------------------------------------------------------------------------------
        private List<(int, WcfRoi)> ReadTools(string filter, List<(string, SqlDbType, object)> parameters, int drawerNumber)
        {
            parameters.Add(("@drawer", SqlDbType.Int, drawerNumber));
            return DeviceDbSql.Query(mConnection, SELECT_DRAWER_TOOLS + filter + ORDER_BY_POCKET,
                reader => (DeviceDbSql.GetInt(reader, "ToolID"), WcfRoiGetter.ReadRoi(reader)), parameters.ToArray());
        }

        //---------------------------------------------------------------------------------------------
        private static (string, SqlDbType, object)[] Parameters(WcfRoi roi)
        {
            return new (string, SqlDbType, object)[]
            {
                ("@id", SqlDbType.Int, roi.ID),
                ("@x", SqlDbType.Int, roi.X),
                ("@y", SqlDbType.Int, roi.Y),
                ("@width", SqlDbType.Int, roi.Width),
                ("@height", SqlDbType.Int, roi.Height),
            };
        }
    }
}
