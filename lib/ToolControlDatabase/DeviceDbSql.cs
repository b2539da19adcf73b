using System;
using System.Data;
using System.Data.Common;
using System.Globalization;

namespace ToolControlDatabase
{
    /// <summary>
    /// Commands, parameters and column reads shared by the device tables (Devices, DeviceParameters,
    /// ServiceParameters, Configs, Batteries, Customizations). Dates are stored as ISO-8601 text
    /// ("o" format, the kind kept), yes/no values as 0 or 1, enums as their number.
    /// </summary>
    internal static class DeviceDbSql
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>A command on the caller's connection, in the transaction when one is given.</summary>
        public static DbCommand Command(string sql, DbConnection connection, DbTransaction transaction = null)
        {
            DbCommand command = DalFactory.GetDbCommand(sql, connection);
            if (transaction != null)
                command.Transaction = transaction;
            return command;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds a parameter, turning dates into ISO-8601 text, yes/no into 0/1 and enums into numbers.</summary>
        public static void Add(DbCommand command, string name, SqlDbType type, object value)
        {
            command.Parameters.Add(DalFactory.GetDbParameter(name, type, ToDbValue(value)));
        }

        //---------------------------------------------------------------------------------------------
        public static object ToDbValue(object value)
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
        public static string GetString(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        public static int? GetInt(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? (int?)null : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        public static double? GetDouble(DbDataReader reader, string column)
        {
            int ordinal = reader.GetOrdinal(column);
            return reader.IsDBNull(ordinal) ? (double?)null : Convert.ToDouble(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        }

        //---------------------------------------------------------------------------------------------
        public static bool? GetBool(DbDataReader reader, string column)
        {
            int? value = GetInt(reader, column);
            return value.HasValue ? value.Value != 0 : (bool?)null;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A stored date; text that is not a date reads as null.</summary>
        public static DateTime? GetDate(DbDataReader reader, string column)
        {
            string text = GetString(reader, column);
            if (text == null)
                return null;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime date) ? date : (DateTime?)null;
        }
    }
}
