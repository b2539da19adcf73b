using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlGUI.AdminClient;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Reports.ToolState
{
    /// <summary>
    /// The Tool states tab of the administration screen: the tools of the display's current
    /// location that show a status, and how many tools show each status.
    /// </summary>
    public class ToolStatesVM : AbstractAdminTabItemVM
    {
        private IReadOnlyList<AdminListItem> mStatusCounts = new List<AdminListItem>();

        //---------------------------------------------------------------------------------------------
        public ToolStatesVM(IDisplayManagerInfo info)
            : base(info, GUIStrings.Status)
        {
        }

        /// <summary>Each status shown by a tool, with how many tools show it (in the name).</summary>
        public IReadOnlyList<AdminListItem> StatusCounts
        {
            get => mStatusCounts;
            private set
            {
                mStatusCounts = value;
                OnPropertyChanged(nameof(StatusCounts));
            }
        }

        //---------------------------------------------------------------------------------------------
        protected override IEnumerable<AdminListItem> LoadItems(DbConnection connection)
        {
            int locationId = Info.CurrentLocation?.Id ?? -1;
            List<ToolDisplay> tools = new ToolDisplayGetter(connection, Info.UserDefinedFieldCache).FilterByLocationId(locationId)
                .Where(t => t.ToolStatusesCollection.Any(s => s.IsActive))
                .OrderBy(t => t.ToolDescriptionString)
                .ToList();

            StatusCounts = tools.SelectMany(t => t.ToolStatusesCollection.Where(s => s.IsActive).Select(s => s.StatusType))
                .GroupBy(s => s.Id)
                .Select(g => new AdminListItem(g.Key, $"{g.First().Name}: {g.Count()}", string.Empty))
                .OrderBy(i => i.Name)
                .ToList();

            return tools.Select(t => new AdminListItem(t.Id, t.ToolDescriptionString,
                $"{t.PrimaryGridData}\n{t.IssuedToolDescriptionString}\n{GUIStrings.Status}: {t.StatusDescriptionString}"));
        }
    }
}
