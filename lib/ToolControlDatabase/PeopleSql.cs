using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace ToolControlDatabase
{
    /// <summary>
    /// Small helpers the employee, profile, location and audit type classes share to run their
    /// statements on a caller's connection and to read nullable columns.
    /// </summary>
    internal static class PeopleSql
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>A command on the connection with the parameters given as name, type, value triples.</summary>
        internal static DbCommand Command(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            DbCommand command = DalFactory.GetDbCommand(sql, connection);
            foreach (var (name, type, value) in parameters)
                command.Parameters.Add(DalFactory.GetDbParameter(name, type, value));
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
        /// <summary>The first column of every row as an int, in the order the statement gives.</summary>
        internal static List<int> ReadIds(DbConnection connection, string sql, params (string Name, SqlDbType Type, object Value)[] parameters)
        {
            var ids = new List<int>();
            using (DbCommand command = Command(connection, sql, parameters))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                    ids.Add(Convert.ToInt32(reader.GetValue(0)));
            }
            return ids;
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
        internal static string GetString(DbDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        }

        //---------------------------------------------------------------------------------------------
        internal static int? GetInt(DbDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal) ? null : Convert.ToInt32(reader.GetValue(ordinal));
        }

        //---------------------------------------------------------------------------------------------
        internal static bool GetBool(DbDataReader reader, int ordinal)
        {
            return !reader.IsDBNull(ordinal) && Convert.ToInt64(reader.GetValue(ordinal)) != 0;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Dates of this part of the database are TEXT in the round-trip ("o") format, in UTC.</summary>
        internal static DateTime? GetDate(DbDataReader reader, int ordinal)
        {
            return reader.IsDBNull(ordinal)
                ? null
                : DateTime.ParseExact(reader.GetString(ordinal), "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The value a date column stores: round-trip text in UTC, or null.</summary>
        internal static object DateValue(DateTime? value)
        {
            return value?.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }
    }
}
