using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlGUI.AdminClient;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Employees
{
    /// <summary>The Employees tab of the administration screen: the employees the display's database knows, by name.</summary>
    public class EmployeesManager : AbstractAdminTabItemVM
    {
        //---------------------------------------------------------------------------------------------
        public EmployeesManager(IDisplayManagerInfo info)
            : base(info, "Employees")
        {
        }

        //---------------------------------------------------------------------------------------------
        protected override IEnumerable<AdminListItem> LoadItems(DbConnection connection)
        {
            var locations = new WcfLocationGetter(connection);
            var locationNames = new Dictionary<int, string>();
            string HomeLocationName(int? id)
            {
                if (!id.HasValue)
                {
                    return string.Empty;
                }
                if (!locationNames.TryGetValue(id.Value, out string name))
                {
                    name = locations.GetByPrimaryKey(id.Value)?.Name ?? id.Value.ToString();
                    locationNames[id.Value] = name;
                }
                return name;
            }

            return new EmployeeDb(connection, false).GetListOfAll()
                .OrderBy(e => e.DisplayName)
                .Select(e => new AdminListItem(e.Id, e.DisplayName ?? $"{e.FirstName} {e.LastName}",
                    $"{e.FirstName} {e.LastName}\n{GUIStrings.Badge}: {e.Badge}\n{GUIStrings.SelectHomeLocation}: {HomeLocationName(e.HomeLocationId)}"))
                .ToList();
        }
    }
}
