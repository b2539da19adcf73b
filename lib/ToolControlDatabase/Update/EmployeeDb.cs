using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Reads and writes the employees of the device database (table Employees) and their temporary
    /// badges (table Badges). Badges match without regard to case, as at log in. Works on the
    /// connection it is given and never closes it.
    /// </summary>
    public class EmployeeDb
    {
        private const string SELECT_EMPLOYEE = "SELECT ID, FirstName, LastName, DisplayName, Badge, HomeLocationID, Language FROM Employees";

        private readonly DbConnection mConnection;
        private readonly bool mLogChanges;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        /// <param name="logChanges">True to write each added or updated employee to the program log.</param>
        public EmployeeDb(DbConnection connection, bool logChanges = true)
        {
            mConnection = connection;
            mLogChanges = logChanges;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The employee with that id, or null.</summary>
        public WcfEmployee GetById(int id)
        {
            WcfEmployee employee = ReadEmployees(SELECT_EMPLOYEE + " WHERE ID = @id", ("@id", SqlDbType.Int, id)).FirstOrDefault();
            if (employee != null)
                employee.TemporaryBadge = GetTemporaryBadge(employee.Id);
            return employee;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The employee whose own badge is the scanned value, else the employee holding it as a
        /// temporary badge that has not expired; null when no one does (or the value is empty).
        /// </summary>
        public WcfEmployee GetByBadge(string badge)
        {
            if (string.IsNullOrEmpty(badge))
                return null;

            WcfEmployee employee = ReadEmployees(SELECT_EMPLOYEE + " WHERE Badge = @badge COLLATE NOCASE ORDER BY ID LIMIT 1",
                ("@badge", SqlDbType.NVarChar, badge)).FirstOrDefault();
            if (employee != null)
            {
                employee.TemporaryBadge = GetTemporaryBadge(employee.Id);
                return employee;
            }

            // A temporary badge: the employee comes back with that very badge as TemporaryBadge, so
            // the badge matches the logged-in employee afterwards.
            int employeeId;
            WcfBadge temporaryBadge;
            using (DbCommand command = DeviceDbSql.Command(mConnection,
                @"SELECT EmployeeID, Badge, Expires FROM Badges
                  WHERE Badge = @badge COLLATE NOCASE AND (Expires IS NULL OR Expires > @now)
                  ORDER BY ID DESC LIMIT 1",
                ("@badge", SqlDbType.NVarChar, badge),
                ("@now", SqlDbType.NVarChar, DeviceDbSql.UniversalText(DateTime.UtcNow))))
            using (DbDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    return null;
                employeeId = Convert.ToInt32(reader.GetValue(0));
                temporaryBadge = new WcfBadge { Badge = reader.GetString(1), Expires = DeviceDbSql.GetUtcDate(reader, 2) };
            }

            employee = ReadEmployees(SELECT_EMPLOYEE + " WHERE ID = @id", ("@id", SqlDbType.Int, employeeId)).FirstOrDefault();
            if (employee != null)
                employee.TemporaryBadge = temporaryBadge;
            return employee;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every employee, by id.</summary>
        public List<WcfEmployee> GetListOfAll()
        {
            List<WcfEmployee> employees = ReadEmployees(SELECT_EMPLOYEE + " ORDER BY ID");
            foreach (WcfEmployee employee in employees)
                employee.TemporaryBadge = GetTemporaryBadge(employee.Id);
            return employees;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the employee under its own id, with its temporary badge if it has one.</summary>
        public void Add(WcfEmployee employee)
        {
            DeviceDbSql.Execute(mConnection,
                @"INSERT INTO Employees (ID, FirstName, LastName, DisplayName, Badge, HomeLocationID, Language)
                  VALUES (@id, @firstName, @lastName, @displayName, @badge, @homeLocationId, @language)",
                Parameters(employee));
            WriteTemporaryBadge(employee);
            if (mLogChanges)
                Log.Write($"Employee {employee.Id} ({employee.DisplayName}) added");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Overwrites the employee of that id; its temporary badge is replaced by the given one (or removed).</summary>
        public void Update(WcfEmployee employee)
        {
            DeviceDbSql.Execute(mConnection,
                @"UPDATE Employees SET FirstName = @firstName, LastName = @lastName, DisplayName = @displayName,
                  Badge = @badge, HomeLocationID = @homeLocationId, Language = @language
                  WHERE ID = @id",
                Parameters(employee));
            WriteTemporaryBadge(employee);
            if (mLogChanges)
                Log.Write($"Employee {employee.Id} ({employee.DisplayName}) updated");
        }

        //---------------------------------------------------------------------------------------------
        private static (string, SqlDbType, object)[] Parameters(WcfEmployee employee)
        {
            return new (string, SqlDbType, object)[]
            {
                ("@id", SqlDbType.Int, employee.Id),
                ("@firstName", SqlDbType.NVarChar, employee.FirstName),
                ("@lastName", SqlDbType.NVarChar, employee.LastName),
                ("@displayName", SqlDbType.NVarChar, employee.DisplayName),
                ("@badge", SqlDbType.NVarChar, employee.Badge),
                ("@homeLocationId", SqlDbType.Int, employee.HomeLocationId),
                ("@language", SqlDbType.Int, employee.Language.HasValue ? (int?)employee.Language.Value : null)
            };
        }

        //---------------------------------------------------------------------------------------------
        private void WriteTemporaryBadge(WcfEmployee employee)
        {
            DeviceDbSql.Execute(mConnection, "DELETE FROM Badges WHERE EmployeeID = @id", ("@id", SqlDbType.Int, employee.Id));
            if (employee.TemporaryBadge?.Badge == null)
                return;
            DeviceDbSql.Execute(mConnection,
                "INSERT INTO Badges (EmployeeID, Badge, Expires) VALUES (@id, @badge, @expires)",
                ("@id", SqlDbType.Int, employee.Id),
                ("@badge", SqlDbType.NVarChar, employee.TemporaryBadge.Badge),
                ("@expires", SqlDbType.NVarChar, DeviceDbSql.UniversalText(employee.TemporaryBadge.Expires)));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The newest temporary badge of the employee that has not expired, or null.</summary>
        private WcfBadge GetTemporaryBadge(int employeeId)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection,
                @"SELECT Badge, Expires FROM Badges
                  WHERE EmployeeID = @id AND (Expires IS NULL OR Expires > @now)
                  ORDER BY ID DESC LIMIT 1",
                ("@id", SqlDbType.Int, employeeId),
                ("@now", SqlDbType.NVarChar, DeviceDbSql.UniversalText(DateTime.UtcNow))))
            using (DbDataReader reader = command.ExecuteReader())
            {
                return reader.Read() ? new WcfBadge { Badge = reader.GetString(0), Expires = DeviceDbSql.GetUtcDate(reader, 1) } : null;
            }
        }

        //---------------------------------------------------------------------------------------------
        private List<WcfEmployee> ReadEmployees(string sql, params (string, SqlDbType, object)[] parameters)
        {
            var employees = new List<WcfEmployee>();
            using (DbCommand command = DeviceDbSql.Command(mConnection, sql, parameters))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    int? language = DeviceDbSql.GetNullableInt(reader, 6);
                    employees.Add(new WcfEmployee
                    {
                        Id = Convert.ToInt32(reader.GetValue(0)),
                        FirstName = DeviceDbSql.GetString(reader, 1),
                        LastName = DeviceDbSql.GetString(reader, 2),
                        DisplayName = DeviceDbSql.GetString(reader, 3),
                        Badge = DeviceDbSql.GetString(reader, 4),
                        HomeLocationId = DeviceDbSql.GetNullableInt(reader, 5),
                        Language = language.HasValue ? (Languages?)language.Value : null
                    });
                }
            }
            return employees;
        }
    }
}
