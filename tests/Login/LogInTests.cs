using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using CentralService;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Portal;
using ToolControlDevice.Login;
using ToolControlDevice.ServiceInterface;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Tools;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Xunit;

namespace ToolControlDevice.Tests.Login
{
    /// <summary>
    /// A badge scan on the event manager reaches the device's permission checker, which
    /// starts the login of an employee allowed to unlock the device here and logs a refused
    /// attempt otherwise; a session is logged and its end queued for the service; it ends by itself
    /// after the configured time without activity.
    /// </summary>
    public class LogInTests : DeviceDatabaseTest
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        private TestDeviceInfo StartPortal()
        {
            File.WriteAllBytes(mDeviceFile, new byte[0]);
            var info = new TestDeviceInfo(GuiTypes.Portal, Start(DeviceHardwareTypes.WallScannerSim));
            info.PostSerialNumberValidateInitLoad();
            return info;
        }

        [Fact]
        public void BadgeScanStartsTheLogInOfAnAllowedEmployeeAndLogsRefusedOnes()
        {
            TestDeviceInfo info = StartPortal();
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                // Employee 1 may unlock devices under location 20 (the device's parent), employee 2 holds nothing.
                Execute(connection, "INSERT INTO Employees (ID, FirstName, LastName, DisplayName, Badge) VALUES (1, 'Ann', 'Lee', 'Ann Lee', 'AB12'), (2, 'Bo', 'Ng', 'Bo Ng', 'CD34')");
                Execute(connection, $"INSERT INTO Profiles (ID, Permissions) VALUES (5, '{(int)Permissions.UnlockDevice}')");
                Execute(connection, "INSERT INTO Employees_Locations_Profiles (EmployeeID, LocationID, ProfileID) VALUES (1, 20, 5)");
                Execute(connection, "INSERT INTO LocationsClosure (Ancestor, Descendant, Depth) VALUES (20, 30, 1)");
                new EventLogDb(connection, false).DeleteIdAndBelow(int.MaxValue);
            }
            var started = new BlockingCollection<WcfEmployee>();
            var sounds = new BlockingCollection<SoundFiles>();
            info.EventManager.GetEvent<Events.LogInStartEvent>().Subscribe(started.Add, true);
            info.EventManager.GetEvent<SoundRequestEvent>().Subscribe(sound => sounds.Add(sound.Sound), true);
            var checker = new LogInPermissionCheckerPortal(info);

            info.EventManager.GetEvent<UserScanReceivedEvent>().Publish(new UserScanData("ab12", UserScanSources.ComputerBadgeReader));
            Assert.True(started.TryTake(out WcfEmployee employee, Wait));
            Assert.Equal(1, employee.Id);

            info.EventManager.GetEvent<UserScanReceivedEvent>().Publish(new UserScanData("CD34", UserScanSources.ComputerBadgeReader));
            Assert.True(sounds.TryTake(out SoundFiles sound, Wait));
            Assert.Equal(SoundFiles.BadBuzz, sound);
            info.EventManager.GetEvent<UserScanReceivedEvent>().Publish(new UserScanData("ZZ99", UserScanSources.DoorBadgeReader));
            Assert.True(sounds.TryTake(out sound, Wait));

            // An allowed badge at the door's reader asks for the front door instead of a session.
            var doorRequests = new BlockingCollection<WcfEmployee>();
            info.EventManager.GetEvent<Events.FrontDoorUnlockRequestEvent>().Subscribe(doorRequests.Add, true);
            info.EventManager.GetEvent<UserScanReceivedEvent>().Publish(new UserScanData("AB12", UserScanSources.DoorBadgeReader));
            Assert.True(doorRequests.TryTake(out WcfEmployee atDoor, Wait));
            Assert.Equal(1, atDoor.Id);

            // While a screen routes scans to itself, no login starts.
            var routed = new BlockingCollection<string>();
            info.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, "test", "test", scan => routed.Add(scan.ScanValue)));
            info.EventManager.GetEvent<UserScanReceivedEvent>().Publish(new UserScanData("AB12", UserScanSources.ComputerBadgeReader));
            Assert.True(routed.TryTake(out string routedBadge, Wait));
            Assert.Equal("AB12", routedBadge);
            Assert.Empty(started);
            checker.Dispose();

            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                var refused = new EventLogDb(connection, false).GetNextBatch();
                Assert.Equal(2, refused.Count);
                Assert.All(refused, log => Assert.Equal(EventLogTypes.AccessUnlockedFailedUnauthorizedUser, log.Type));
                Assert.Equal(2, refused[0].EmployeeId);
                Assert.Null(refused[1].EmployeeId);
                Assert.Equal("ZZ99", refused[1].DataValue);
            }
            info.Dispose();
        }

        /// <summary>The device's hardware as the login steps see it; these logins end before its step.</summary>
        private class LogInHardware : IMainHwInterface
        {
            public string HwInfo => "";
            public bool SupportsLogin => true;
            public bool SupportsLogout => true;
            public void LogIn(Action<ConditionCodes> resultCallback) => throw new NotSupportedException();
            public void LogOut(bool useLowPowerMode, bool wasLoggedInWithErrorState, object hardwareMonitor, Action<CommandResults, object> resultCallback,
                               bool suppressAlertWarning = false) => throw new NotSupportedException();
            public void Initialize(Action<ConditionInfo> resultCallback) => throw new NotSupportedException();
            public void Shutdown(bool removePower, bool emergencyShutdown, Action<CommandResults> callback) => throw new NotSupportedException();
            public void SetBatteryEjectMode(bool isEjectMode, Action<ConditionCodes> resultCallback) => throw new NotSupportedException();
            public void SecureHardware(Action<ConditionCodes> resultCallback) => throw new NotSupportedException();
            public Action TroubleshootingMenuProvider => null;
            public Action SystemChangesMenuProvider => null;
            public bool IsSimulator => true;
            public ConditionInfo InitializeResult => null;
        }

        [Fact]
        public void IssuedToolLockOutDeniesAnEmployeeHoldingAToolIssuedAtAnotherDevice()
        {
            TestDeviceInfo info = StartPortal();
            info.DeviceLocation = new WcfLocation(LocationTypes.ToolCrib) { Id = TestDeviceInfo.LOCATION_ID };
            info.DeviceConfig.IssuedToolLockOut = IssuedToolLockOutMode.Normal;
            int port = FreePort();
            using (var service = new CentralServiceStandIn("127.0.0.1", port, FreePort(), AppInfo.AppVersion, Path.GetTempPath()))
            {
                // Ann holds a torque wrench issued at another device; Bo holds nothing.
                service.IssueTool(new WcfEmployee { Id = 1, DisplayName = "Ann Lee" },
                                  new WcfToolDisplay { Tool = new WcfTool(100001) { DeviceLocationID = 50 }, MasterTool = new WcfMasterTool { PartNumber = "TW", Description = "Torque wrench" } });
                info.Connection = new DeviceServiceConnectionManager("T15AE001", "127.0.0.1", port, false, info);
                for (int i = 0; i < 100 && !info.Connection.IsConnected; i++)
                    Thread.Sleep(100);
                var results = new BlockingCollection<ConditionCodes>();

                new LogInStateManagerDb(info, new LogInHardware()).StartLogIn(new WcfEmployee { Id = 1, DisplayName = "Ann Lee" }, data => results.Add(data.Result));
                var toolsOut = Assert.IsType<ToolListInformationVM>(info.Overlay.CurrentOverlay);
                Assert.Equal(new[] { "TW/Torque wrench" }, toolsOut.ToolLines);
                toolsOut.HardCancel();
                Assert.True(results.TryTake(out ConditionCodes result, Wait));
                Assert.Equal(ConditionCodes.Cancelled, result);

                // Bo's login passes the lock-out (and stops at the biometric step, which he holds no privilege for).
                new LogInStateManagerDb(info, new LogInHardware()).StartLogIn(new WcfEmployee { Id = 2, DisplayName = "Bo Ng" }, data => results.Add(data.Result));
                Assert.True(results.TryTake(out result, Wait));
                Assert.IsNotType<ToolListInformationVM>(info.Overlay.CurrentOverlay);
                info.Connection.Dispose();
            }
            info.Dispose();
        }

        [Fact]
        public void LogInWhosePermissionsCannotBeReadEndsWithADatabaseError()
        {
            TestDeviceInfo info = StartPortal();
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                Execute(connection, "DROP TABLE Profiles");
            }
            var results = new BlockingCollection<ConditionCodes>();
            new LogInStateManagerDb(info, new LogInHardware()).StartLogIn(new WcfEmployee { Id = 1, DisplayName = "Ann Lee" }, data => results.Add(data.Result));
            Assert.True(results.TryTake(out ConditionCodes result, Wait));
            Assert.Equal(ConditionCodes.DBError, result);
            info.Dispose();
        }

        [Fact]
        public void SessionIsLoggedAndItsEndQueuesThePendingUpdateForTheService()
        {
            TestDeviceInfo info = StartPortal();
            var loggedOut = new ManualResetEventSlim();
            info.EventManager.GetEvent<Events.LogOutCompleteEvent>().Subscribe(_ => loggedOut.Set(), true);

            info.StartSession(new LogInCompleteData { Employee = new WcfEmployee { Id = 1, FirstName = "Ann", LastName = "Lee", DisplayName = "Ann Lee" } });
            Assert.Equal(1, info.SessionEmployee.Id);
            int session = info.EventInfo.SessionID.Value;
            info.EndSession(DateTime.UtcNow);

            Assert.True(loggedOut.IsSet);
            Assert.Equal(-1, info.SessionEmployee.Id);
            info.Dispose();
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                var logs = new EventLogDb(connection, false).GetNextBatch().Skip(1).ToList(); // after the start's power log
                Assert.Equal(new[] { EventLogTypes.AccessSessionStarted, EventLogTypes.AccessSessionCompleted }, logs.Select(log => log.Type).ToArray());
                Assert.All(logs, log => Assert.Equal(session, log.SessionId));
                WcfPendingUpdate update = new PendingUpdateDb(connection).GetTopPriority();
                Assert.Equal(session, update.UpdateId);
                Assert.Equal(TestDeviceInfo.LOCATION_ID, update.LocationId);
                Assert.True(update.UpdateType.HasFlag(PendingUpdateTypes.History_Insert | PendingUpdateTypes.EventLog));
            }
            Assert.Equal("Ann Lee", Start(DeviceHardwareTypes.WallScannerSim).Parameters.LastEmployeeAccessName);
        }

        [Fact]
        public void SessionEndsAfterTheTimeoutUnlessAnOperatingModeSuspendsIt()
        {
            TestDeviceInfo info = StartPortal();
            info.DeviceConfig.PortalSessionTimeoutSeconds = 1;
            var timedOut = new SemaphoreSlim(0);

            // The session screen builds its monitor after the login, as here.
            info.SetLoggedInEmployee(new WcfEmployee { Id = 1, Badge = "AB12" }, new bool[0]);
            var monitor = new PortalLogoutMonitor(info);
            monitor.InactivityTimeoutEvent += () => timedOut.Release();
            Assert.True(timedOut.Wait(Wait));

            info.SetLoggedInEmployee(new WcfEmployee { Id = 1, Badge = "AB12" }, new bool[0]);
            info.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Diagnostics);
            Assert.False(timedOut.Wait(TimeSpan.FromSeconds(2)));
            info.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
            Assert.True(timedOut.Wait(Wait));

            info.SetLoggedInEmployee(new WcfEmployee { Id = 1, Badge = "AB12" }, new bool[0]);
            info.SetLoggedOutEmployee();
            Assert.False(timedOut.Wait(TimeSpan.FromSeconds(2)));
            monitor.Dispose();
            info.Dispose();
        }
    }
}
