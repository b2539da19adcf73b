using System;
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO;
using ToolControlDatabase;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Login;
using ToolControlDevice.OverlayControls;
using ToolControlDevice.StateManagers;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.Tools;
using ToolControlSystem;
using ToolControlSystem.Enums;
using Xunit;

namespace ToolControlDevice.Tests.OverlayControls
{
    /// <summary>
    /// Menu access as the kiosk's menus use it: a menu item that passes several permissions opens, on a
    /// scanned badge, for an employee holding any one of them and for no one else.
    /// </summary>
    public class MenuItemWrappedAccessTests : DeviceDatabaseTest
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

        [Fact]
        public void ItemPassingSeveralPermissionsOpensForAnyOneOfThemAndRefusesNone()
        {
            File.WriteAllBytes(mDeviceFile, new byte[0]);
            var info = new KioskInfo(Start(DeviceHardwareTypes.ToolReturnSlotSim));
            info.PostSerialNumberValidateInitLoad();
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                // Employee 1 holds Service; employee 2 holds ToolCourier (21, the value Diagnostics | Service gives).
                Execute(connection, "INSERT INTO Employees (ID, LastName, Badge) VALUES (1, 'Lee', 'AB12'), (2, 'Ng', 'CD34')");
                Execute(connection, $"INSERT INTO Profiles (ID, Permissions) VALUES (5, '{(int)Permissions.Service}'), (6, '{(int)Permissions.ToolCourier}')");
                Execute(connection, $"INSERT INTO Employees_Locations_Profiles (EmployeeID, LocationID, ProfileID) VALUES (1, {TestDeviceInfo.LOCATION_ID}, 5), (2, {TestDeviceInfo.LOCATION_ID}, 6)");
            }
            var checker = new LogInPermissionCheckerDb(info);
            var sounds = new BlockingCollection<SoundFiles>();
            var opened = new BlockingCollection<int>();
            info.EventManager.GetEvent<SoundRequestEvent>().Subscribe(sound => sounds.Add(sound.Sound), true);
            var item = new MenuItemWrappedAccess("Diagnostics", info, new[] { Permissions.Diagnostics, Permissions.Service },
                ConditionLocations.ServiceMenuToolKioskDiagnosticsButtonClicked, cb => opened.Add(info.CurrentEmployee.Id));

            item.Start();
            info.EventManager.GetEvent<UserScanReceivedEvent>().Publish(new UserScanData("CD34", UserScanSources.ComputerBadgeReader));
            Assert.True(sounds.TryTake(out SoundFiles sound, Wait));
            Assert.Equal(SoundFiles.ErrorBeepDoubleFail, sound);
            info.EventManager.GetEvent<UserScanReceivedEvent>().Publish(new UserScanData("AB12", UserScanSources.ComputerBadgeReader));
            Assert.True(opened.TryTake(out int employeeId, Wait));
            Assert.Equal(1, employeeId);

            checker.Dispose();
            info.Dispose();
        }

        /// <summary>A kiosk whose hardware layer starts its diagnostics mode at once.</summary>
        private class KioskInfo : TestDeviceInfo
        {
            public KioskInfo(InitializeResults results)
                : base(GuiTypes.Kiosk, results)
            {
                HardwareLayer = new DiagnosticsHardwareLayer();
            }
        }

        /// <summary>Stands in for the kiosk's state manager: only its diagnostics mode is used.</summary>
        private class DiagnosticsHardwareLayer : IStateManager
        {
            public void StartSpecialDiagnosticsMode(Action<ConditionCodes> callback) => callback(ConditionCodes.Successful);
            public void EndSpecialDiagnosticsMode() { }
            public bool SupportsLogout => true;
            public string LogOutMessage => null;
            public string CurrentStatus => null;
            public bool AreThereUnsavedChanges() => false;
            public AbstractToolDisplayListVM ToolListManager => null;
            public bool SupportsInventory => false;
            public IDisposable HardwareMonitor => null;
            public bool SupportsAudit => false;
            public bool IsSimulatedHardware => true;
            public IMainHwInterface HardwareInterface => null;
            public void Shutdown(bool removePower, bool immediateLogout, bool emergencyShutdown, bool doNotWait, Action<bool> callback) => throw new NotSupportedException();
            public bool CancelShutdown() => throw new NotSupportedException();
            public ConditionCodes StartAudit() => throw new NotSupportedException();
            public void Reinitialize() => throw new NotSupportedException();
            public void StartSessionDuringDiagnostics(string logMessage) => throw new NotSupportedException();
            public void EndSessionDuringDiagnostics(DateTime timeStamp) => throw new NotSupportedException();
            public void HandleInitializeError(ConditionInfo error, bool isLogIn, Action<ConditionCodes> callback) => throw new NotSupportedException();
            public void Dispose() { }
        }
    }
}
