using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads the regions of interest of the device database (table ROIs); a pocket points at its
    /// region through Pockets.ROIID. The drawer filters also read the tools in the pockets (Tools),
    /// who they are issued to (IssuedTools) and their statuses (ToolStatus). Works on the connection
    /// it is given and never closes it.
    /// </summary>
    public class WcfRoiGetter
    {
        internal const string SELECT_ROI = "SELECT r.ID, r.X, r.Y, r.Width, r.Height FROM ROIs r";

        /// <summary>The ROIs of the non-deactivated tools in the pockets of drawer @drawer, each once, in pocket order; a filter on t follows.</summary>
        private const string SELECT_DRAWER_TOOL_ROIS =
            SELECT_ROI + " JOIN Pockets p ON p.ROIID = r.ID JOIN Tools t ON t.PocketID = p.ID WHERE p.Drawer = @drawer AND t.Deactivated = 0 AND ";

        private const string GROUP_BY_ROI = " GROUP BY r.ID ORDER BY MIN(p.ID)";

        private const string NOT_ISSUED = "NOT EXISTS (SELECT 1 FROM IssuedTools i WHERE i.ToolID = t.ID)";

        private DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        public WcfRoiGetter(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads through this connection from now on (the getter is kept while connections come and go).</summary>
        public void RefreshDbConnection(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The region with that id, or null.</summary>
        public WcfRoi GetByPrimaryKey(int id)
        {
            return Read(SELECT_ROI + " WHERE r.ID = @id", ("@id", SqlDbType.Int, id)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The region of the pocket, or null.</summary>
        public WcfRoi GetByPocketId(int pocketId)
        {
            return Read(SELECT_ROI + " JOIN Pockets p ON p.ROIID = r.ID WHERE p.ID = @pocketId", ("@pocketId", SqlDbType.Int, pocketId)).FirstOrDefault();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The next region id of the device's own range (below 100000).</summary>
        public int GetNextAvailableLocalId()
        {
            return DeviceDbSql.NextLocalId(mConnection, "ROIs");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The regions of the pockets of one drawer of the device at that location, in pocket order.</summary>
        public List<WcfRoi> FilterByLocationIdAndDrawer(int locationId, int drawerNumber)
        {
            return Read(SELECT_ROI + " JOIN Pockets p ON p.ROIID = r.ID WHERE p.LocationID = @locationId AND p.Drawer = @drawer" + GROUP_BY_ROI,
                ("@locationId", SqlDbType.Int, locationId), ("@drawer", SqlDbType.Int, drawerNumber));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The regions of the drawer's tools that are issued to the employee.</summary>
        public List<WcfRoi> FilterByIssuedEmployeeIdAndDrawer(int drawerNumber, int employeeId)
        {
            return Read(SELECT_DRAWER_TOOL_ROIS + "EXISTS (SELECT 1 FROM IssuedTools i WHERE i.ToolID = t.ID AND i.EmployeeID = @employeeId)" + GROUP_BY_ROI,
                ("@drawer", SqlDbType.Int, drawerNumber), ("@employeeId", SqlDbType.Int, employeeId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The regions of the drawer's tools that are in the box (not issued) but still wait for a
        /// confirm or a verify that the employee started (the status's EmployeeID).
        /// </summary>
        public List<WcfRoi> FilterBy_UndefinedStatusForEmployee_NotIssued_Drawer(int drawerNumber, int employeeId)
        {
            return Read(SELECT_DRAWER_TOOL_ROIS + NOT_ISSUED + " AND " + UndefinedStatusOfEmployee(true) + GROUP_BY_ROI,
                UndefinedStatusParameters(drawerNumber, employeeId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The regions of the drawer's tools that are in the box (not issued) and wait for a confirm
        /// or a verify that someone else started, and none that the employee started.
        /// </summary>
        public List<WcfRoi> FilterBy_UndefinedStatusNotForEmployee_NotIssued_Drawer(int drawerNumber, int employeeId)
        {
            return Read(SELECT_DRAWER_TOOL_ROIS + NOT_ISSUED + " AND " + UndefinedStatusOfEmployee(false) + " AND NOT " + UndefinedStatusOfEmployee(true) + GROUP_BY_ROI,
                UndefinedStatusParameters(drawerNumber, employeeId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads one region from a row of <see cref="SELECT_ROI"/>.</summary>
        internal static WcfRoi ReadRoi(DbDataReader reader)
        {
            return new WcfRoi
            {
                ID = DeviceDbSql.GetInt(reader, "ID"),
                X = DeviceDbSql.GetInt(reader, "X"),
                Y = DeviceDbSql.GetInt(reader, "Y"),
                Width = DeviceDbSql.GetInt(reader, "Width"),
                Height = DeviceDbSql.GetInt(reader, "Height"),
            };
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A tool status waiting for a confirm or a verify, of the employee (or of anyone else).</summary>
        private static string UndefinedStatusOfEmployee(bool ofEmployee)
        {
            string employee = ofEmployee ? "s.EmployeeID = @employeeId" : "(s.EmployeeID IS NULL OR s.EmployeeID <> @employeeId)";
            return $"EXISTS (SELECT 1 FROM ToolStatus s WHERE s.ToolID = t.ID AND s.StatusID IN (@needsConfirm, @needsVerified) AND {employee})";
        }

        //---------------------------------------------------------------------------------------------
        private static (string, SqlDbType, object)[] UndefinedStatusParameters(int drawerNumber, int employeeId)
        {
            return new (string, SqlDbType, object)[]
            {
                ("@drawer", SqlDbType.Int, drawerNumber),
                ("@employeeId", SqlDbType.Int, employeeId),
                ("@needsConfirm", SqlDbType.Int, (int)ToolStatuses.NeedsConfirm),
                ("@needsVerified", SqlDbType.Int, (int)ToolStatuses.NeedsVerified),
            };
        }

        //---------------------------------------------------------------------------------------------
        private List<WcfRoi> Read(string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            return DeviceDbSql.Query(mConnection, sql, ReadRoi, parameters);
        }
    }
}
