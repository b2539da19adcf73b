using System.Data;
using System.Data.Common;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools.ParentChild
{
    /// <summary>
    /// A child of a kit as a kit's contents show it: the tool (or only its part number), the kit
    /// it is in, where in the kit it goes, how many, and how it belongs there.
    /// </summary>
    public class ChildDisplay : AbstractToolDisplay
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the display's database (the kit the tool is in is read through it).</param>
        /// <param name="masterTool">The child's part number.</param>
        /// <param name="tool">The child tool; null for a part number without a tool yet.</param>
        /// <param name="locationGeneric">Where in the kit the child goes; null for anywhere.</param>
        /// <param name="quantity">How many of the part number (0: the tool itself).</param>
        /// <param name="notes">A note on the child; null for none.</param>
        /// <param name="condition">How the child belongs in the kit.</param>
        /// <param name="cache">The look-ups of the tool lines.</param>
        public ChildDisplay(DbConnection connection, WcfMasterTool masterTool, ToolDisplay tool, WcfLocationGeneric locationGeneric, decimal quantity,
            string notes, ChildConditions condition, ToolDisplayCache cache)
            : base(tool?.ToolInfo ?? new WcfTool { MasterToolID = masterTool?.Id ?? 0 }, masterTool ?? tool?.MasterTool, tool?.PocketInfo)
        {
            Tool = tool;
            LocationGeneric = locationGeneric;
            Quantity = quantity;
            Notes = notes;
            Condition = condition;
            PrimaryHeader = cache?.PrimaryHeaderGetter();
            ParentToolId = tool?.ToolInfo.ParentToolID ?? (tool == null ? null : ReadParentId(connection, tool.Id));
        }

        /// <summary>The child tool; null for a part number without a tool yet.</summary>
        public ToolDisplay Tool { get; }

        /// <summary>The kit the child is in; null when it is in none.</summary>
        public int? ParentToolId { get; }

        public WcfLocationGeneric LocationGeneric { get; }

        public decimal Quantity { get; }

        public string Notes { get; }

        public ChildConditions Condition { get; }

        /// <summary>The heading of the first column of the list the child is shown in.</summary>
        public string PrimaryHeader { get; }

        //---------------------------------------------------------------------------------------------
        private static int? ReadParentId(DbConnection connection, int toolId)
        {
            if (connection == null)
            {
                return null;
            }
            using (DbCommand command = DalFactory.GetDbCommand("SELECT ParentID FROM ToolsParentChild WHERE ChildID = @toolId LIMIT 1", connection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId));
                object parentId = command.ExecuteScalar();
                return parentId == null || parentId is System.DBNull ? (int?)null : System.Convert.ToInt32(parentId);
            }
        }
    }
}
