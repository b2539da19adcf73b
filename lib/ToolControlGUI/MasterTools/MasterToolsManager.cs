using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlDatabase;
using ToolControlGUI.AdminClient;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.MasterTools
{
    /// <summary>The Tools tab of the administration screen: the part numbers (master tools), with how many tools of each there are.</summary>
    public class MasterToolsManager : AbstractAdminTabItemVM
    {
        private readonly bool mOnlyAtCurrentLocation;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the tab is shown on.</param>
        /// <param name="onlyAtCurrentLocation">Whether only part numbers with tools at the display's current location are listed.</param>
        public MasterToolsManager(IDisplayManagerInfo info, bool onlyAtCurrentLocation)
            : base(info, GUIStrings.PartNumbers)
        {
            mOnlyAtCurrentLocation = onlyAtCurrentLocation;
        }

        //---------------------------------------------------------------------------------------------
        protected override IEnumerable<AdminListItem> LoadItems(DbConnection connection)
        {
            int locationId = Info.CurrentLocation?.Id ?? -1;
            var items = new List<AdminListItem>();
            using (DbCommand command = DalFactory.GetDbCommand(
                @"SELECT m.ID, m.PartNumber, m.Description, m.IssueBehavior,
                         (SELECT COUNT(*) FROM Tools t WHERE t.MasterToolID = m.ID AND t.Deactivated = 0) AS AllTools,
                         (SELECT COUNT(*) FROM Tools t WHERE t.MasterToolID = m.ID AND t.Deactivated = 0
                             AND (t.HomeLocationID = @locationId OR t.DeviceLocationID = @locationId)) AS LocationTools
                  FROM MasterTools m ORDER BY m.PartNumber", connection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, locationId));
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        long locationTools = reader.GetInt64(5);
                        if (mOnlyAtCurrentLocation && locationTools == 0)
                        {
                            continue;
                        }
                        string partNumber = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                        string description = reader.IsDBNull(2) ? string.Empty : reader.GetString(2);
                        items.Add(new AdminListItem(reader.GetInt32(0), $"{partNumber}/{description}",
                            $"{partNumber}\n{description}\n{(ToolControlSystem.Enums.IssueBehavior)reader.GetInt32(3)}\n{GUIStrings.Tools}: {locationTools} ({GUIStrings.All}: {reader.GetInt64(4)})"));
                    }
                }
            }
            return items;
        }
    }
}
