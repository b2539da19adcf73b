using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CentralService;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDevice.Hardware.ToolKiosk;
using ToolControlDevice.Hardware.ToolKiosk.DeletePersonalTools;
using ToolControlDevice.Hardware.ToolKiosk.Delivery;
using ToolControlDevice.Hardware.ToolKiosk.DropOff;
using ToolControlDevice.Hardware.ToolKiosk.Pickup;
using ToolControlDevice.Hardware.ToolKiosk.ToolReceive;
using ToolControlDevice.Login;
using ToolControlDevice.ServiceInterface;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.PersonalTools;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools.InProcess;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using Xunit;

namespace ToolControlDevice.Tests.ServiceInterface
{
    /// <summary>
    /// The kiosk's log-in, drop-off, pick-up, delivery, receipt and personal tool deletion against
    /// the service stand-in on this machine, through the kiosk's own badge log-in and workflows on
    /// a kiosk connected as the program connects it. Under Mono
    /// each workflow runs its service step and stops at its selection screen (the screens bind
    /// their lists through PresentationFramework); the test then makes the service call the
    /// workflow's later step makes.
    /// </summary>
    public class KioskServiceTests : DeviceDatabaseTest
    {
        private const string SERIAL = "T12AA001";
        private static readonly WcfEmployee Ann = new WcfEmployee { Id = 1, DisplayName = "Ann Lee", Badge = "AL01" };
        private static readonly WcfEmployee Bob = new WcfEmployee { Id = 2, DisplayName = "Bob Ng", Badge = "BN02" };

        private void WithConnectedKiosk(Action<TestDeviceInfo, CentralServiceStandIn> test)
        {
            File.WriteAllBytes(mDeviceFile, new byte[0]);
            var info = new TestDeviceInfo(GuiTypes.Kiosk, Start(DeviceHardwareTypes.ToolReturnSlotSim));
            info.PostSerialNumberValidateInitLoad(); // places the kiosk at its location
            int port = FreePort();
            using (var service = new CentralServiceStandIn("127.0.0.1", port, FreePort(), AppInfo.AppVersion, Path.GetTempPath()))
            {
                service.PlaceKiosk(SERIAL, TestDeviceInfo.LOCATION_ID);
                service.AddEmployee(Ann, null, null);
                service.AddEmployee(Bob, null, null);
                service.AddPersonalTool(Ann, new WcfPersonalTool { Id = 7, PartNumber = "P7", Description = "Own wrench" });
                info.Connection = new DeviceServiceConnectionManager(SERIAL, "127.0.0.1", port, false, info);
                for (int i = 0; i < 100 && !info.Connection.IsConnected; i++)
                    Thread.Sleep(100);
                Assert.True(info.Connection.IsConnected);
                test(info, service);
                info.Connection.Dispose();
            }
            info.Dispose();
        }

        /// <summary>
        /// The employee's badge scanned at the kiosk; the kiosk's permission checker logs it in
        /// at the service and starts the login, which leaves the employee logged in.
        /// </summary>
        private static void LogIn(TestDeviceInfo info, WcfEmployee employee)
        {
            var started = new BlockingCollection<WcfEmployee>();
            info.EventManager.GetEvent<Events.LogInStartEvent>().Subscribe(started.Add, true);
            var checker = new LogInPermissionCheckerService(info);
            info.EventManager.GetEvent<UserScanReceivedEvent>().Publish(new UserScanData(employee.Badge, UserScanSources.ComputerBadgeReader));
            Assert.True(started.TryTake(out WcfEmployee loggedIn, TimeSpan.FromSeconds(10)));
            checker.Dispose();
            info.EventManager.GetEvent<Events.LogInStartEvent>().Unsubscribe(started.Add);
            Assert.Equal(employee.Id, loggedIn.Id);
            info.SetLoggedInEmployee(loggedIn, null);
        }

        private static ToolDisplayCache Cache(TestDeviceInfo info)
        {
            using (DbConnection connection = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                connection.Open();
                return new ToolDisplayCache(connection, info.UserDefinedFieldCache);
            }
        }

        /// <summary>
        /// Starts the workflow, waits for where WPF stops it (the error shown at its selection step,
        /// after its service step) and returns what it got from the service for that screen.
        /// </summary>
        private static T RunToSelection<T>(TestDeviceInfo info, AbstractToolReturnWorkFlow workflow, ConditionLocations selectStep, string candidatesField)
        {
            workflow.Start();
            ErrorMessageOverlayVM stop = null;
            for (int i = 0; i < 100 && (stop = info.Overlay.CurrentOverlay as ErrorMessageOverlayVM) == null; i++)
                Thread.Sleep(100);
            Assert.True(selectStep == stop.Condition.Location, stop.Condition.LogInfo());
            Assert.Contains("PresentationFramework", stop.Condition.Details);
            stop.HardCancel();
            return (T)workflow.GetType().GetField(candidatesField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(workflow);
        }

        [Fact]
        public void ToolsDroppedOffArePickedUpDeliveredAndReceived()
        {
            WithConnectedKiosk((info, service) =>
            {
                service.IssueTool(Ann, new WcfToolDisplay { Tool = new WcfTool(100001), MasterTool = new WcfMasterTool { PartNumber = "TW", Description = "Torque wrench" } });
                service.AddTrackingBags("BAG1");
                IAdminClientService kiosk = info.ServiceInterface;

                // Ann drops off her issued tool and her own wrench in compartment 3, in bag BAG1.
                LogIn(info, Ann);
                var dropOff = RunToSelection<List<IDropOffToolDisplay>>(info, new DropOffStateManager(info, Cache(info), new WcfDropOffDeviceLogInInfo { Employee = Ann }, Ann),
                    ConditionLocations.Drop_Off_State_Manager_Select_Drop_Off_Tools, "mDropOffToolCandidates");
                Assert.Equal(new[] { (false, 100001), (true, 7) }, dropOff.Select(t => (t.IsPersonalTool, t.ItemId)));
                kiosk.ValidateAvailableTag("BAG1");
                List<WcfToolInProcess> dropped = kiosk.DropOffTools(new List<int> { 100001 }, new List<int> { 7 }, 3, new List<WcfToolStatusUpdate>(), "BAG1");
                Assert.Equal(2, dropped.Select(tip => tip.Id).Distinct().Count());

                // Courier Bob takes the bag.
                LogIn(info, Bob);
                var bags = RunToSelection<List<ToolDisplayBag>>(info, new PickupStateManager(info, Cache(info), new WcfDropOffDeviceLogInInfo { Employee = Bob }),
                    ConditionLocations.TOOLPICKUP_OVERLAYCREATION, "mBags");
                ToolDisplayBag bag = Assert.Single(bags);
                Assert.Equal("BAG1", bag.BagTag);
                Assert.Equal(dropped.Select(tip => tip.Id), bag.ToolsInProcess.Select(tip => tip.Id));
                kiosk.PickUpTools(bag.ToolsInProcess.Select(tip => tip.Id).ToList(), null);

                // Bob brings them back for Ann, to compartment 5.
                var deliveries = RunToSelection<List<(WcfToolInProcess inProcess, IDropOffToolDisplay displayTool)>>(info, new DeliveryStateManager(info, Cache(info)),
                    ConditionLocations.Delivery_PromptEmp, "mDeliveryCandidates");
                Assert.Equal(new[] { (Ann.Id, "Ann Lee", 100001), (Ann.Id, "Ann Lee", 7) },
                             deliveries.Select(d => (d.inProcess.DestEmpId.Value, d.inProcess.DestEmpDisplayName, d.displayTool.ItemId)));
                kiosk.ToolsWaitingToBeReceived(5, Ann.Id, deliveries.Select(d => d.inProcess.Id).ToList());

                // Ann finds both in compartment 5 and takes them; the tool is hers again.
                LogIn(info, Ann);
                var compartments = RunToSelection<List<CompartmentToolDisplay>>(info, new ToolReceiveStateManager(info, Cache(info)),
                    ConditionLocations.ToolSelect, "mToolReceiveCandidates");
                CompartmentToolDisplay compartment = Assert.Single(compartments);
                Assert.Equal(5, compartment.Compartment);
                kiosk.ReceiveTools(compartment.GetTools().Select(t => t.Tool.ID).ToList(), compartment.GetPersonalTools().Select(t => t.Id).ToList());
                dropOff = RunToSelection<List<IDropOffToolDisplay>>(info, new DropOffStateManager(info, Cache(info), new WcfDropOffDeviceLogInInfo { Employee = Ann }, Ann),
                    ConditionLocations.Drop_Off_State_Manager_Select_Drop_Off_Tools, "mDropOffToolCandidates");
                Assert.Equal(new[] { 100001, 7 }, dropOff.Select(t => t.ItemId));
            });
        }

        [Fact]
        public void PersonalToolsAreDeletedThroughTheDeviceServiceChannel()
        {
            WithConnectedKiosk((info, service) =>
            {
                info.SetLoggedInEmployee(Ann, null);
                var candidates = RunToSelection<List<DropOffPersonalTool>>(info, new DeletePersonalToolsManager(info, Cache(info)),
                    ConditionLocations.DeletePersonalTools_Select, "mDeleteCandidates");
                Assert.Equal(7, Assert.Single(candidates).ItemId);

                new PersonalToolGuiUpdater(candidates.Select(c => c.PersonalTool).ToList()).SendUpdateToService(info);

                Assert.Null(PersonalToolsEditorVM.LoadDataFromService(info, Ann.Id));
            });
        }
    }
}
