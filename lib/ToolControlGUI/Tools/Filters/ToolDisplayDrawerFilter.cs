using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Update;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Tools.Filters
{
    /// <summary>The drawer filter of a tool search at a device with drawers: only the tools in the drawer chosen are shown.</summary>
    public class ToolDisplayDrawerFilter : ToolDisplayFilter
    {
        private int? mSelectedDrawer;

        //---------------------------------------------------------------------------------------------
        /// <param name="search">The search the filter belongs to (its tools give the drawers offered).</param>
        /// <param name="info">The device (its database gives the drawers it has).</param>
        public ToolDisplayDrawerFilter(ToolSearchVM search, IDisplayManagerInfo info)
            : base(GUIStrings.Drawer)
        {
            var drawers = new SortedSet<int>(search.Tools.Where(t => t.Drawer.HasValue).Select(t => t.Drawer.Value));
            try
            {
                DisplayDbReader.Run(info, connection =>
                {
                    foreach (var drawer in new DrawerDataDb(connection).GetListOfAll())
                    {
                        drawers.Add(drawer.DrawerNumber);
                    }
                });
            }
            catch (System.Exception ex)
            {
                Log.Write(Log.Type.Warning, $"Drawers not read for the drawer filter: {ex.Message}");
            }
            Drawers = drawers.ToList();
        }

        /// <summary>The drawers that can be chosen.</summary>
        public IReadOnlyList<int> Drawers { get; }

        /// <summary>The drawer chosen (bound two-way); choosing one makes the filter active.</summary>
        public int? SelectedDrawer
        {
            get => mSelectedDrawer;
            set
            {
                mSelectedDrawer = value;
                OnPropertyChanged(nameof(SelectedDrawer));
                IsActive = value.HasValue;
                RaiseChanged();
            }
        }

        //---------------------------------------------------------------------------------------------
        public override bool Matches(ToolDisplay tool)
        {
            return !mSelectedDrawer.HasValue || tool.Drawer == mSelectedDrawer;
        }
    }
}
