using System.Data;
using System.Data.Common;
using ToolControlDatabase.Getters;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>Looks up RFID tags the device knows. Works on the caller's open connection and leaves it open.</summary>
    public class TagDb
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public TagDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The active tool carrying the tag, or null when no tool uses it.</summary>
        public WcfTool GetByTag(string tag)
        {
            var tools = WcfToolGetter.Query(mConnection,
                "JOIN Tags g2 ON g2.ToolID = t.ID WHERE g2.Tag = @tag AND t.Deactivated = 0 ORDER BY t.ID LIMIT 1",
                ("@tag", SqlDbType.NVarChar, tag));
            return tools.Count > 0 ? tools[0] : null;
        }
    }
}
