using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlDevice.ServiceInterface;
using Xunit;

namespace ToolControlDevice.Tests.ServiceInterface
{
    /// <summary>
    /// Before a device joins the service and merges its data, the device database keeps
    /// only the device's own location subtree, its own device row and tools, and the joining
    /// employee, who is then overwritten with a temporary record.
    /// </summary>
    public class DevicePreServiceJoinPrepperTests : IDisposable
    {
        private readonly string mFile = Path.Combine(Path.GetTempPath(), "tcd-join-" + Guid.NewGuid().ToString("N"));
        private readonly DbConnection mConnection;

        public DevicePreServiceJoinPrepperTests()
        {
            var connectionString = new SqliteConnectionStringBuilder { DataSource = mFile };
            new DbUpdater(connectionString, false).DbUpdate();
            mConnection = DalFactory.GetDbConnection(connectionString);
            mConnection.Open();
        }

        public void Dispose()
        {
            mConnection.Dispose();
            SqliteConnection.ClearAllPools();
            File.Delete(mFile);
        }

        private void Execute(string sql)
        {
            using (DbCommand command = DalFactory.GetDbCommand(sql, mConnection))
                command.ExecuteNonQuery();
        }

        private List<string> Column(string sql)
        {
            var values = new List<string>();
            using (DbCommand command = DalFactory.GetDbCommand(sql, mConnection))
            using (DbDataReader reader = command.ExecuteReader())
                while (reader.Read())
                    values.Add(Convert.ToString(reader.GetValue(0)));
            return values;
        }

        [Fact]
        public void MergeKeepsTheDeviceSubtreeAndTheJoiningEmployee()
        {
            // Root 1 holds the device's location 10 (with 11 under it) and another location 20.
            Execute("INSERT INTO Locations (ID, Name) VALUES (1, 'Site'), (10, 'Box'), (11, 'Drawer'), (20, 'Other')");
            Execute(@"INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES
                (1, 1, 0), (10, 10, 0), (11, 11, 0), (20, 20, 0), (1, 10, 1), (1, 11, 2), (10, 11, 1), (1, 20, 1)");
            Execute("INSERT INTO Employees (ID, LastName, HomeLocationID) VALUES (5, 'Joiner', 20), (6, 'Other', 20)");
            Execute("INSERT INTO Devices (SerialNumber, InventoryLocationID) VALUES ('T14AA001', 10), ('T14AA002', 20)");
            Execute("INSERT INTO Tools (ID, DeviceLocationID) VALUES (1, 10), (2, 20)");
            Execute("INSERT INTO PendingUpdates (UpdateType, UpdateID) VALUES (1, 1)");
            var prepper = new DevicePreServiceJoinPrepper();

            prepper.ClearTablesBeforeSync(mConnection, 5, "T14AA001", 10, true, null);
            prepper.JoiningEmployeeOverwrite(mConnection, 5, 10);

            Assert.Equal(new[] { "10", "11" }, Column("SELECT ID FROM Locations ORDER BY ID"));
            Assert.Equal(new[] { "T14AA001" }, Column("SELECT SerialNumber FROM Devices"));
            Assert.Equal(new[] { "1" }, Column("SELECT ID FROM Tools"));
            Assert.Empty(Column("SELECT ID FROM PendingUpdates"));
            Assert.Empty(Column("SELECT Ancestor FROM LocationsClosure"));
            var joining = new EmployeeDb(mConnection).GetById(5);
            Assert.Equal("Temporary", joining.LastName);
            Assert.Equal(10, joining.HomeLocationId);
            Assert.Null(new EmployeeDb(mConnection).GetById(6));
        }
    }
}
