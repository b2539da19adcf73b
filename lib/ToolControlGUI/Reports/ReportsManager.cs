using System.Collections.Generic;
using System.Data.Common;
using ToolControlDatabase;
using ToolControlGUI.AdminClient;

namespace ToolControlGUI.Reports
{
    /// <summary>The Reports tab of the administration screen: the reports the display's database knows, with how often each is scheduled.</summary>
    public class ReportsManager : AbstractAdminTabItemVM
    {
        //---------------------------------------------------------------------------------------------
        public ReportsManager(IDisplayManagerInfo info)
            : base(info, "Reports")
        {
        }

        //---------------------------------------------------------------------------------------------
        protected override IEnumerable<AdminListItem> LoadItems(DbConnection connection)
        {
            var items = new List<AdminListItem>();
            using (DbCommand command = DalFactory.GetDbCommand(
                "SELECT r.ID, (SELECT COUNT(*) FROM ScheduledReports s WHERE s.ReportID = r.ID) FROM Reports r ORDER BY r.ID", connection))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    int id = reader.GetInt32(0);
                    items.Add(new AdminListItem(id, $"Report {id}", $"Scheduled: {reader.GetInt64(1)}"));
                }
            }
            return items;
        }
    }
}
