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
    /// The small helpers every table class of the device's database shares: commands on a
    /// caller's connection, column reads that turn NULL into null (or a default), and the values
    /// the tables store. Dates are TEXT in the ISO-8601 round-trip ("o") format, but not all
    /// tables put them in the same way, so each way keeps its own method:
    /// <list type="bullet">
    /// <item><see cref="UtcText"/> (tool tables): in UTC, an unspecified kind taken as UTC.</item>
    /// <item><see cref="UniversalText"/> (employee and toolbox tables): in UTC by <see cref="DateTime.ToUniversalTime"/>, an unspecified kind taken as local.</item>
    /// <item><see cref="Add"/> (device tables): the kind kept as it is; yes/no as 0 or 1, enums as their number.</item>
    /// </list>
    /// </summary>
    internal static class DeviceDbSql
    {
        /// <summary>Ids from this value up are handed out by the service; ids below it are the device's own.</summary>
        internal const int FIRST_SERVICE_ID = 100000;

        //---------------------------------------------------------------------------------------------
        /// <summary>A command on the connection with the parameters given as name, type, value triples; the values go in as they are.</summary>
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
        /// <summary>Adds a parameter, turning dates into ISO-8601 text (kind kept), yes/no into 0/1 and enums into numbers.</summary>
        internal static void Add(DbCommand command, string name, SqlDbType type, object value)
        {
            command.Parameters.Add(DalFactory.GetDbParameter(name, type, ToDbValue(value)));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The value <see cref="Add"/> stores for a date, yes/no or enum; any other value as it is.</summary>
        internal static object ToDbValue(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case DateTime date:
                    return date.ToString("o", CultureInfo.InvariantCulture);
                case bool flag:
                    return flag ? 1 : 0;
                case Enum enumValue:
                    return Convert.ToInt32(enumValue, CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the statement; the number of rows it changed.</summary>
        internal static int Execute(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            using (DbCommand command = Command(connection, sql, parameters))
            {
                return command.ExecuteNonQuery();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The first column of the first row; null when no row or a NULL value.</summary>
        internal static object Scalar(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            using (DbCommand command = Command(connection, sql, parameters))
            {
                object value = command.ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The first column of the first row as an int; null when no row or a NULL value.</summary>
        internal static int? ReadScalarInt(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            object value = Scalar(connection, sql, parameters);
            return value == null ? (int?)null : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every row the statement gives, turned into an item by the function, in the statement's order.</summary>
        internal static List<T> Query<T>(DbConnection connection, string sql, Func<DbDataReader, T> read, params (string Name, SqlDbType Type, object Value)[] parameters)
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
        /// <summary>The first column of every row as an int, in the order the statement gives.</summary>
        internal static List<int> ReadIds(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            return Query(connection, sql, reader => Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture), parameters);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The ID of the row the last INSERT on this connection made.</summary>
        internal static int LastInsertId(DbConnection connection)
        {
            return Convert.ToInt32(Scalar(connection, "SELECT last_insert_rowid()"), CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The next free id of the device's own range (below <see cref="FIRST_SERVICE_ID"/>) for the
        /// table: one above the highest in use, 1 when none. Throws when the range is used up.
        /// </summary>
        internal static int NextLocalId(DbConnection connection, string table)
        {
            int next = (ReadScalarInt(connection, $"SELECT MAX(ID) FROM [{table}] WHERE ID < @firstServiceId",
                ("@firstServiceId", SqlDbType.Int, FIRST_SERVICE_ID)) ?? 0) + 1;
            if (next >= FIRST_SERVICE_ID)
            {
                throw new InvalidOperationException($"No local ID left in {table}");
            }
            return next;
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
        internal static string GetString(DbDataReader reader, string column)
        {
            return GetString(reader, reader.GetOrdinal(column));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The column as text; a number or other value is turned into text, NULL into null.</summary>
        internal static string GetString(DbDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The column as an int; NULL reads as 0.</summary>
        internal static int GetInt(DbDataReader reader, string column)
        {
            return GetNullableInt(reader, column) ?? 0;
        }

        //---------------------------------------------------------------------------------------------
        internal static int? GetNullableInt(DbDataReader reader, string column)
        {
            return GetNullableInt(reader, reader.GetOrdinal(column));
        }

        //---------------------------------------------------------------------------------------------
        internal static int? GetNullableInt(DbDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? (int?)null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The column as a decimal; NULL reads as 0.</summary>
        internal static decimal GetDecimal(DbDataReader reader, string column)
        {
            return GetNullableDecimal(reader, column) ?? 0m;
        }

        //---------------------------------------------------------------------------------------------
        internal static decimal? GetNullableDecimal(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? (decimal?)null : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        internal static double? GetNullableDouble(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? (double?)null : Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A yes/no column stored as a number: anything but 0 is yes; NULL reads as no.</summary>
        internal static bool GetBool(DbDataReader reader, string column)
        {
            return GetNullableBool(reader, column) ?? false;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A yes/no column stored as a number: anything but 0 is yes; NULL reads as no.</summary>
        internal static bool GetBool(DbDataReader reader, int ordinal)
        {
            return GetNullableBool(reader, ordinal) ?? false;
        }

        //---------------------------------------------------------------------------------------------
        internal static bool? GetNullableBool(DbDataReader reader, string column)
        {
            return GetNullableBool(reader, reader.GetOrdinal(column));
        }

        //---------------------------------------------------------------------------------------------
        internal static bool? GetNullableBool(DbDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? (bool?)null : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture) != 0;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The date put in by <see cref="UtcText"/> or <see cref="UniversalText"/>, of kind UTC; NULL or empty text reads as null.</summary>
        internal static DateTime? GetUtcDate(DbDataReader reader, string column)
        {
            return GetUtcDate(reader, reader.GetOrdinal(column));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The date put in by <see cref="UtcText"/> or <see cref="UniversalText"/>, of kind UTC; NULL or empty text reads as null.</summary>
        internal static DateTime? GetUtcDate(DbDataReader reader, int ordinal)
        {
            string text = GetString(reader, ordinal);
            return string.IsNullOrEmpty(text)
                ? (DateTime?)null
                : ToUtc(DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The date put in by <see cref="Add"/>, of the kind the text gives; text that is not a date reads as null.</summary>
        internal static DateTime? GetDateAsStored(DbDataReader reader, string column)
        {
            string text = GetString(reader, column);
            if (text == null)
                return null;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date) ? date : (DateTime?)null;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The date in UTC: a local time is converted, an unspecified one is taken as UTC.</summary>
        internal static DateTime ToUtc(DateTime value)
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
        /// <summary>
        /// The text a date column of the tool tables stores: round-trip format in UTC by
        /// <see cref="ToUtc"/> (an unspecified kind taken as UTC); null stays null.
        /// </summary>
        internal static string UtcText(DateTime? value)
        {
            return value.HasValue ? ToUtc(value.Value).ToString("o", CultureInfo.InvariantCulture) : null;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The text a date column of the employee and toolbox tables stores: round-trip format in UTC
        /// by <see cref="DateTime.ToUniversalTime"/> (an unspecified kind taken as local); null stays null.
        /// </summary>
        internal static string UniversalText(DateTime? value)
        {
            return value?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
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
