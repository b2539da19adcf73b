using System;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using ToolControlOperations.FileTransfer;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase
{
    /// <summary>
    /// Makes the connections, commands and parameters of the database the program uses. The device
    /// keeps its data in SQLite files in the program data folder.
    /// </summary>
    public static class DalFactory
    {
        public enum SQLEngineType
        {
            Sqlite,
        }

        /// <summary>The engine connections and commands are made for; set once at start-up.</summary>
        public static SQLEngineType SQLEngine { get; set; } = SQLEngineType.Sqlite;

        //---------------------------------------------------------------------------------------------
        /// <summary>The connection string of the SQLite file of that name in the program data folder's database folder.</summary>
        public static DbConnectionStringBuilder CreateSqliteFileDatabaseConnectionString(string databaseName)
        {
            string path = new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.SQLite, FileName = databaseName }, null, false).FullPath;
            return new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = false };
        }

        //---------------------------------------------------------------------------------------------
        public static DbConnection GetDbConnection(DbConnectionStringBuilder connectionString)
        {
            return new SqliteScopeConnection(connectionString.ConnectionString);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A command on the connection, inside the transaction the connection has open, if any.</summary>
        public static DbCommand GetDbCommand(string commandText, DbConnection connection)
        {
            SqliteCommand command = ((SqliteConnection)connection).CreateCommand();
            command.CommandText = commandText;
            return command;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A parameter of the command; null goes in as DBNull.</summary>
        public static DbParameter GetDbParameter(string name, SqlDbType type, object value)
        {
            return new SqliteParameter(name, value ?? DBNull.Value);
        }
    }
}
