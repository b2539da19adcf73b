using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace ToolControlDatabase.UserDefinedFields
{
    /// <summary>
    /// The columns user-defined fields add to the tables of the device database. A field adds to
    /// its target's table a column named "UDF_" followed by the field's id (e.g. UDF_12), so the
    /// columns can be found by name even after the field definitions are gone.
    /// </summary>
    public static class UserDefinedFieldExtensions
    {
        private const string COLUMN_PREFIX = "UDF_";

        //---------------------------------------------------------------------------------------------
        /// <summary>Drops every user-defined field column from every table of the database on the (open) connection.</summary>
        public static void DropAllUserDefinedFields(this DbConnection connection)
        {
            var tables = new List<string>();
            using (DbCommand command = DalFactory.GetDbCommand(
                "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name", connection))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                    tables.Add(reader.GetString(0));
            }

            foreach (string table in tables)
            {
                foreach (string column in GetColumnNames(connection, table).Where(c => c.StartsWith(COLUMN_PREFIX, StringComparison.OrdinalIgnoreCase)))
                {
                    // Names come from the database's own catalogue, not from outside; brackets keep them whole.
                    using (DbCommand drop = DalFactory.GetDbCommand($"ALTER TABLE [{table}] DROP COLUMN [{column}]", connection))
                    {
                        drop.ExecuteNonQuery();
                    }
                    Common.Log.Write($"Dropped user-defined field column {table}.{column}");
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        private static List<string> GetColumnNames(DbConnection connection, string table)
        {
            var names = new List<string>();
            using (DbCommand command = DalFactory.GetDbCommand($"PRAGMA table_info([{table}])", connection))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                    names.Add(reader.GetString(1));
            }
            return names;
        }
    }
}
