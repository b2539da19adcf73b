using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using Common;

namespace ToolControlDatabase
{
    /// <summary>
    /// Brings a device database to the current schema: a table that is missing is created, and a
    /// column that an older table lacks is added to it. Nothing is dropped.
    /// </summary>
    public class DbUpdater
    {
        private readonly DbConnectionStringBuilder mConnectionString;
        private readonly bool mLogEachStep;

        //---------------------------------------------------------------------------------------------
        public DbUpdater(DbConnectionStringBuilder connectionString, bool logEachStep)
        {
            mConnectionString = connectionString;
            mLogEachStep = logEachStep;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>All tables of <see cref="DeviceSchema"/>, from each of its parts.</summary>
        internal static IEnumerable<TableDefinition> SchemaTables =>
            typeof(DeviceSchema).GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .Where(f => f.FieldType == typeof(TableDefinition[]))
                .OrderBy(f => f.Name, StringComparer.Ordinal)
                .SelectMany(f => (TableDefinition[])f.GetValue(null));

        //---------------------------------------------------------------------------------------------
        public void DbUpdate()
        {
            int created = 0, added = 0;
            using (DbConnection connection = DalFactory.GetDbConnection(mConnectionString))
            {
                connection.Open();
                using (DbTransaction transaction = connection.BeginTransaction())
                {
                    foreach (TableDefinition table in SchemaTables)
                    {
                        HashSet<string> existing = GetColumnNames(connection, transaction, table.Name);
                        if (existing.Count == 0)
                        {
                            Execute(connection, transaction, $"CREATE TABLE [{table.Name}] ({string.Join(", ", table.Columns)})");
                            created++;
                            continue;
                        }
                        foreach (string column in table.Columns.Where(c => !existing.Contains(ColumnName(c))))
                        {
                            Execute(connection, transaction, $"ALTER TABLE [{table.Name}] ADD COLUMN {column}");
                            added++;
                        }
                    }
                    transaction.Commit();
                }
            }
            Log.Write($"Database schema up to date: {created} tables created, {added} columns added");
        }

        //---------------------------------------------------------------------------------------------
        private static string ColumnName(string columnDefinition)
        {
            return columnDefinition.Trim().Split(' ')[0].Trim('[', ']');
        }

        //---------------------------------------------------------------------------------------------
        private static HashSet<string> GetColumnNames(DbConnection connection, DbTransaction transaction, string table)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (DbCommand command = DalFactory.GetDbCommand($"PRAGMA table_info([{table}])", connection))
            {
                command.Transaction = transaction;
                using DbDataReader reader = command.ExecuteReader();
                while (reader.Read())
                    names.Add(reader.GetString(1));
            }
            return names;
        }

        //---------------------------------------------------------------------------------------------
        private void Execute(DbConnection connection, DbTransaction transaction, string sql)
        {
            if (mLogEachStep)
                Log.Write(sql);
            using (DbCommand command = DalFactory.GetDbCommand(sql, connection))
            {
                command.Transaction = transaction;
                command.ExecuteNonQuery();
            }
        }
    }
}
