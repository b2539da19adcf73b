using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using ToolControlDatabase.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase
{
    /// <summary>
    /// Small helpers the pocket, signature, drawer, region and pallet classes share to run their
    /// statements on a caller's connection and to read nullable columns. Dates of these tables are
    /// TEXT in the round-trip ("o") format, in UTC.
    /// </summary>
    internal static class ToolboxSql
    {
        /// <summary>Ids from this value up are handed out by a service; ids below it are the device's own.</summary>
        internal const int FIRST_SERVICE_ID = 100000;

        //---------------------------------------------------------------------------------------------
        /// <summary>A command on the connection with the parameters given as name, type, value triples.</summary>
        internal static DbCommand Command(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            DbCommand command = DalFactory.GetDbCommand(sql, connection);
            foreach (var (name, type, value) in parameters)
            {
                command.Parameters.Add(DalFactory.GetDbParameter(name, type, value));
            }
            return command;
        }

        //---------------------------------------------------------------------------------------------
        internal static int Execute(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            using (DbCommand command = Command(connection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every row the statement gives, read by the function, in the statement's order.</summary>
        internal static List<T> Read<T>(DbConnection connection, Func<DbDataReader, T> read, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            var items = new List<T>();
            using (DbCommand command = Command(connection, sql, parameters))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    items.Add(read(reader));
                }
            }
            return items;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The first column of the first row as an int; null when no row or a NULL value.</summary>
        internal static int? ReadScalarInt(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            using (DbCommand command = Command(connection, sql, parameters))
            {
                object value = command.ExecuteScalar();
                return value == null || value is DBNull ? null : Convert.ToInt32(value);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The next id of the device's own range (below 100000) for the table: one above the highest in use, 1 when none.</summary>
        internal static int NextLocalId(DbConnection connection, string table)
        {
            return (ReadScalarInt(connection, $"SELECT MAX(ID) FROM {table} WHERE ID < @firstServiceId",
                ("@firstServiceId", SqlDbType.Int, FIRST_SERVICE_ID)) ?? 0) + 1;
        }

        //---------------------------------------------------------------------------------------------
        internal static int GetInt(DbDataReader reader, string column)
        {
            return GetNullableInt(reader, column) ?? 0;
        }

        //---------------------------------------------------------------------------------------------
        internal static int? GetNullableInt(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal));
        }

        //---------------------------------------------------------------------------------------------
        internal static bool GetBool(DbDataReader reader, string column)
        {
            return GetInt(reader, column) != 0;
        }

        //---------------------------------------------------------------------------------------------
        internal static string GetString(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        //---------------------------------------------------------------------------------------------
        internal static DateTime? GetDate(DbDataReader reader, string column)
        {
            string text = GetString(reader, column);
            return string.IsNullOrEmpty(text) ? null : DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The value a date column takes: the date in UTC, round-trip format; null stays null.</summary>
        internal static object DateValue(DateTime? date)
        {
            return date?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>"(@p0, @p1, ...)" for the values, with the matching parameters added to the list.</summary>
        internal static string InList(IReadOnlyList<int> values, string prefix, List<(string Name, SqlDbType Type, object Value)> parameters)
        {
            var names = new List<string>(values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                string name = $"@{prefix}{i}";
                names.Add(name);
                parameters.Add((name, SqlDbType.Int, values[i]));
            }
            return "(" + string.Join(", ", names) + ")";
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Records in the pending updates that the item of that type and id changed at the location,
        /// so the service connection sends it on. For drawer entries the tool id carries the
        /// responsible employee's id.
        /// </summary>
        internal static void QueuePendingUpdate(DbConnection connection, PendingUpdateTypes type, int updateId, int locationId, int toolId = 0)
        {
            new PendingUpdateDb(connection).UpdateForDevice(new WcfPendingUpdate
            {
                UpdateType = type,
                UpdateId = updateId,
                LocationId = locationId,
                ToolId = toolId,
                TimeUpdated = DateTime.UtcNow,
            });
        }
    }
}
