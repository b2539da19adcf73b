using System;
using System.Data.Common;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDatabase
{
    /// <summary>Turns database errors into the program's own exception, with where they happened.</summary>
    public static class SqlErrorCatcher
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the action; a database error it throws comes out as a ToolControlException (DBError at the location).</summary>
        public static void SqlToToolControlWrapper(Action action, ConditionLocations location)
        {
            try
            {
                action();
            }
            catch (DbException ex)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.DBError, location, ex.Message), ex);
            }
        }
    }
}
