using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace ToolControlDatabase
{
    /// <summary>
    /// Conversions and small command helpers shared by the tool tables. Dates are stored as TEXT
    /// in ISO-8601 round-trip ("o") format, in UTC: a local time is converted, an unspecified one
    /// is taken as UTC. Read back, a date is of kind UTC.
    /// </summary>
    internal static class ToolDbValues
    {
        //---------------------------------------------------------------------------------------------
        public static string ToDb(DateTime value)
        {
            return ToUtc(value).ToString("o", CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        public static string ToDb(DateTime? value)
        {
            return value.HasValue ? ToDb(value.Value) : null;
        }

        //---------------------------------------------------------------------------------------------
        public static DateTime ToUtc(DateTime value)
        {
            switch (value.Kind)
            {
                case DateTimeKind.Local:
                    return value.ToUniversalTime();
                case DateTimeKind.Unspecified:
                    return DateTime.SpecifyKind(value, DateTimeKind.Utc);
                default:
                    return value;
            }
        }

        //---------------------------------------------------------------------------------------------
        public static DateTime? GetDate(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            if (reader.IsDBNull(ordinal))
            {
                return null;
            }
            return ToUtc(DateTime.Parse(reader.GetString(ordinal), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
        }

        //---------------------------------------------------------------------------------------------
        public static int GetInt(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? 0 : reader.GetInt32(ordinal);
        }

        //---------------------------------------------------------------------------------------------
        public static int? GetNullableInt(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? (int?)null : reader.GetInt32(ordinal);
        }

        //---------------------------------------------------------------------------------------------
        public static decimal GetDecimal(DbDataReader reader, string column)
        {
            return GetNullableDecimal(reader, column) ?? 0m;
        }

        //---------------------------------------------------------------------------------------------
        public static decimal? GetNullableDecimal(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? (decimal?)null : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        public static bool GetBool(DbDataReader reader, string column)
        {
            return GetInt(reader, column) != 0;
        }

        //---------------------------------------------------------------------------------------------
        public static string GetString(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A command on the connection with the given parameters (name, type, value triples).</summary>
        public static DbCommand Command(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            DbCommand command = DalFactory.GetDbCommand(sql, connection);
            foreach (var (name, type, value) in parameters)
            {
                command.Parameters.Add(DalFactory.GetDbParameter(name, type, value));
            }
            return command;
        }

        //---------------------------------------------------------------------------------------------
        public static int Execute(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            using (DbCommand command = Command(connection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        //---------------------------------------------------------------------------------------------
        public static object Scalar(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            using (DbCommand command = Command(connection, sql, parameters))
            {
                object value = command.ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the query and turns each row into an item.</summary>
        public static List<T> Query<T>(DbConnection connection, string sql, Func<DbDataReader, T> read, params (string Name, SqlDbType Type, object Value)[] parameters)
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
        /// <summary>The ID of the row the last INSERT on this connection made.</summary>
        public static int LastInsertId(DbConnection connection)
        {
            return Convert.ToInt32(Scalar(connection, "SELECT last_insert_rowid()"), CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The next free local ID (below the service range that starts at 100000) of the table: one
        /// more than the highest local ID, and at least 1.
        /// </summary>
        public static int NextLocalId(DbConnection connection, string table)
        {
            object max = Scalar(connection, $"SELECT MAX(ID) FROM [{table}] WHERE ID < @serviceIdStart",
                ("@serviceIdStart", SqlDbType.Int, ServiceIdStart));
            int next = max == null ? 1 : Convert.ToInt32(max, CultureInfo.InvariantCulture) + 1;
            if (next >= ServiceIdStart)
            {
                throw new InvalidOperationException($"No local ID left in {table}");
            }
            return next;
        }

        /// <summary>IDs from this value up are handed out by the service; lower ones are the device's own.</summary>
        public const int ServiceIdStart = 100000;
    }
}
