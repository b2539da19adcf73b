using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlGUI;
using ToolControlSystem.Wcf;
using Xunit;

namespace ToolControlDevice.Tests
{
    /// <summary>
    /// The past-due monitor flags tools issued longer than the service's past-due time,
    /// unflags those no longer past due, and clears every flag when the service turns it off.
    /// </summary>
    public class PastDueMonitorTests : DeviceDatabaseTest
    {
        private static List<int> PastDueTools(DbConnection connection)
        {
            using (DbCommand command = DalFactory.GetDbCommand($"SELECT ToolID FROM ToolStatus WHERE StatusID = {(int)ToolStatuses.IssuedPassedDueTime} ORDER BY ToolID", connection))
            using (DbDataReader reader = command.ExecuteReader())
            {
                var tools = new List<int>();
                while (reader.Read())
                    tools.Add(reader.GetInt32(0));
                return tools;
            }
        }

        [Fact]
        public void ToolsIssuedLongerThanThePastDueTimeAreFlaggedUntilTheServiceTurnsItOff()
        {
            File.WriteAllBytes(mDeviceFile, new byte[0]);
            var info = new TestDeviceInfo(GuiTypes.ToolboxLocker, Start(DeviceHardwareTypes.ToolChestSim));
            info.PostSerialNumberValidateInitLoad();
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                new ServiceParametersDb(connection).Update(new WcfServiceParameters { IssuedToolsPastDueTimeLength = 60 });
                // Tool 1 was issued two hours ago, tool 2 ten minutes ago; tool 3 is back but still flagged.
                Execute(connection, "INSERT INTO Tools (ID) VALUES (1), (2), (3)");
                new IssuedToolDb(connection).Add(new WcfIssuedTool { ToolId = 1, EmployeeId = 7, DateIssued = DateTime.UtcNow.AddHours(-2) });
                new IssuedToolDb(connection).Add(new WcfIssuedTool { ToolId = 2, EmployeeId = 7, DateIssued = DateTime.UtcNow.AddMinutes(-10) });
                Execute(connection, $"INSERT INTO ToolStatus (ToolID, StatusID) VALUES (3, {(int)ToolStatuses.IssuedPassedDueTime})");
            }

            var monitor = new PastDueMonitor(info);
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                Assert.Equal(new[] { 1 }, PastDueTools(connection));

                info.EventManager.GetEvent<ServiceParametersUpdateEvent>().Publish(new WcfServiceParameters { IssuedToolsPastDueTimeLength = 0 });
                for (int i = 0; i < 50 && PastDueTools(connection).Count > 0; i++)
                    Thread.Sleep(100);
                Assert.Empty(PastDueTools(connection));
            }
            monitor.Dispose();
            info.Dispose();
        }
    }
}
