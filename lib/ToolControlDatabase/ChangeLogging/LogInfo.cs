using System;
using System.Data.Common;

namespace ToolControlDatabase.ChangeLogging
{
    /// <summary>
    /// Who makes a database change and when, and the database it goes to: either a connection the
    /// caller has open (and keeps), or the connection string an updater opens its own connection
    /// from.
    /// </summary>
    public class LogInfo
    {
        /// <summary>The caller's open connection; null when the change was given a connection string.</summary>
        public DbConnection DbConnection { get; }

        /// <summary>The database to open a connection to when no connection was given.</summary>
        internal DbConnectionStringBuilder ConnectionString { get; }

        /// <summary>The employee making the change; -1 for the device itself.</summary>
        internal int EmployeeId { get; }

        /// <summary>When the change was made (UTC).</summary>
        internal DateTime TimeStamp { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>A change made now by the device itself, to the database of that connection string.</summary>
        public LogInfo(DbConnectionStringBuilder connectionString)
            : this(connectionString, -1, DateTime.UtcNow)
        {
        }

        //---------------------------------------------------------------------------------------------
        public LogInfo(DbConnectionStringBuilder connectionString, int employeeId, DateTime timeStamp)
        {
            ConnectionString = connectionString ?? throw new ArgumentNullException(nameof(connectionString));
            EmployeeId = employeeId;
            TimeStamp = timeStamp;
        }

        //---------------------------------------------------------------------------------------------
        public LogInfo(DbConnection connection, int employeeId, DateTime timeStamp)
        {
            DbConnection = connection ?? throw new ArgumentNullException(nameof(connection));
            EmployeeId = employeeId;
            TimeStamp = timeStamp;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The same employee and time, on a connection opened for it.</summary>
        internal LogInfo WithConnection(DbConnection connection)
        {
            return new LogInfo(connection, EmployeeId, TimeStamp);
        }
    }
}
