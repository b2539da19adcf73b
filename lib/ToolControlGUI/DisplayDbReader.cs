using System;
using System.Data.Common;
using ToolControlDatabase;

namespace ToolControlGUI
{
    /// <summary>Reads and writes a display's own database on a connection of its own, for the screens.</summary>
    internal static class DisplayDbReader
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the work on an open connection to the display's database and returns its result (default without a database).</summary>
        public static T Read<T>(IDisplayManagerInfo info, Func<DbConnection, T> work)
        {
            if (info?.DbConnectionString == null)
            {
                return default(T);
            }
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                return work(connection);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the work on an open connection to the display's database (nothing without a database).</summary>
        public static void Run(IDisplayManagerInfo info, Action<DbConnection> work)
        {
            Read<object>(info, connection =>
            {
                work(connection);
                return null;
            });
        }
    }
}
