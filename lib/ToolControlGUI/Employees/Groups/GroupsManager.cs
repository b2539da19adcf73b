using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlGUI.AdminClient;

namespace ToolControlGUI.Employees.Groups
{
    /// <summary>The Groups tab of the administration screen: the employee groups the display's database knows, with their members.</summary>
    public class GroupsManager : AbstractAdminTabItemVM
    {
        //---------------------------------------------------------------------------------------------
        public GroupsManager(IDisplayManagerInfo info)
            : base(info, "Groups")
        {
        }

        //---------------------------------------------------------------------------------------------
        protected override IEnumerable<AdminListItem> LoadItems(DbConnection connection)
        {
            Dictionary<int, string> employeeNames = new EmployeeDb(connection, false).GetListOfAll()
                .GroupBy(e => e.Id).ToDictionary(g => g.Key, g => g.First().DisplayName);

            var members = new Dictionary<int, List<int>>();
            using (DbCommand command = DalFactory.GetDbCommand(
                "SELECT g.ID, eg.EmployeeID FROM Groups g LEFT JOIN Employees_Groups eg ON eg.GroupID = g.ID ORDER BY g.ID", connection))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    int groupId = reader.GetInt32(0);
                    if (!members.TryGetValue(groupId, out List<int> list))
                    {
                        list = new List<int>();
                        members[groupId] = list;
                    }
                    if (!reader.IsDBNull(1))
                    {
                        list.Add(reader.GetInt32(1));
                    }
                }
            }

            return members.Select(g => new AdminListItem(g.Key, $"Group {g.Key} ({g.Value.Count})",
                    string.Join("\n", g.Value.Select(id => employeeNames.TryGetValue(id, out string name) ? name : id.ToString()).OrderBy(n => n))))
                .ToList();
        }
    }
}
