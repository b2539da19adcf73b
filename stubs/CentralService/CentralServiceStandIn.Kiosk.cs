// Stand-in for the central service's tool kiosk work (part of CentralServiceStandIn): the tools in
// process that kiosks drop off, couriers pick up and deliver, and employees receive. It keeps a
// record per tool in process (ids from its own counter) and moves it through its steps; it knows
// only what it is given (where each kiosk stands and who works at it, issued tools, personal
// tools, tracking bags) and what the kiosks did since.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using ToolControlGUI.ServiceInterface;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace CentralService
{
    public partial class CentralServiceStandIn
    {
        /// <summary>The steps of a tool in process.</summary>
        private enum KioskSteps
        {
            DroppedOff,
            PickedUp,
            WaitingToBeReceived,
            Received
        }

        /// <summary>A tool in process as the service keeps it.</summary>
        private class KioskRecord
        {
            public WcfToolInProcess ToolInProcess;
            public KioskSteps Step;
            /// <summary>The kiosk location it waits at; null while a courier carries it.</summary>
            public int? LocationId;
            /// <summary>Whom the tool goes back to: its holder or owner when it was dropped off.</summary>
            public int OwnerId;
            public bool IsOpen => Step != KioskSteps.Received;
        }

        /// <summary>What the kiosk work is given and keeps.</summary>
        private class KioskState
        {
            public int LastId;
            public readonly Dictionary<string, int> LocationOfDevice = new Dictionary<string, int>();
            public readonly Dictionary<string, int> EmployeeAtDevice = new Dictionary<string, int>();
            public readonly Dictionary<int, WcfEmployee> Employees = new Dictionary<int, WcfEmployee>();
            public readonly Dictionary<int, WcfToolDisplay> Tools = new Dictionary<int, WcfToolDisplay>();
            public readonly Dictionary<int, (WcfPersonalTool tool, int ownerId)> PersonalTools = new Dictionary<int, (WcfPersonalTool, int)>();
            public readonly Dictionary<string, int> BagIdByTag = new Dictionary<string, int>();
            public readonly List<KioskRecord> Records = new List<KioskRecord>();
        }

        private readonly KioskState mKiosk = new KioskState();

        //---------------------------------------------------------------------------------------------
        /// <summary>The kiosk (by serial number) stands at the location.</summary>
        public void PlaceKiosk(string serialNumber, int locationId)
        {
            lock (mLock)
                mKiosk.LocationOfDevice[serialNumber] = locationId;
        }

        /// <summary>Who is logged in at the device (null: nobody), as a log-in there records it.</summary>
        private void SetEmployeeAtDevice(string serialNumber, int? employeeId)
        {
            lock (mLock)
            {
                if (employeeId.HasValue)
                    mKiosk.EmployeeAtDevice[serialNumber] = employeeId.Value;
                else
                    mKiosk.EmployeeAtDevice.Remove(serialNumber);
            }
        }

        /// <summary>The tool is issued to the employee.</summary>
        public void IssueTool(WcfEmployee employee, WcfToolDisplay tool)
        {
            lock (mLock)
            {
                mKiosk.Employees[employee.Id] = employee;
                mKiosk.Tools[tool.Tool.ID] = tool;
                Issue(tool, employee.Id);
            }
        }

        /// <summary>The employee owns the personal tool.</summary>
        public void AddPersonalTool(WcfEmployee owner, WcfPersonalTool personalTool)
        {
            lock (mLock)
            {
                mKiosk.Employees[owner.Id] = owner;
                mKiosk.PersonalTools[personalTool.Id] = (personalTool, owner.Id);
            }
        }

        /// <summary>Tracking bags with these tags are in use at the site.</summary>
        public void AddTrackingBags(params string[] tags)
        {
            lock (mLock)
                foreach (string tag in tags)
                    mKiosk.BagIdByTag[tag] = ++mKiosk.LastId;
        }

        //---------------------------------------------------------------------------------------------
        public List<WcfToolInProcess> ToolsInProcessFilterByLocationIdOrDestLocationId(int locationId)
        {
            lock (mLock)
                return OpenRecords(r => r.LocationId == locationId || r.ToolInProcess.DestLocationId == locationId)
                    .Select(r => r.ToolInProcess).ToList();
        }

        public List<(WcfToolInProcess inProcess, WcfToolDisplay displayTool, WcfPersonalTool personalTool)> ToolsInProcessFilterByDestLocationId(int locationId)
        {
            lock (mLock)
                return OpenRecords(r => r.ToolInProcess.DestLocationId == locationId)
                    .Select(r => (r.ToolInProcess, ToolOf(r), PersonalToolOf(r))).ToList();
        }

        public List<Tuple<WcfToolInProcess, WcfToolDisplay, WcfPersonalTool>> ToolsInProcessWithToolFilterByLocationId(int locationId)
        {
            lock (mLock)
                return OpenRecords(r => r.LocationId == locationId)
                    .Select(r => Tuple.Create(r.ToolInProcess, ToolOf(r), PersonalToolOf(r))).ToList();
        }

        public void ValidateAvailableTag(string trackingTag)
        {
            lock (mLock)
                AvailableBagId(trackingTag);
        }

        public List<WcfToolInProcess> DropOffTools(List<int> toolIds, List<int> personalToolIds, int compartment,
                                                   List<WcfToolStatusUpdate> statusUpdates, string trackingTag)
        {
            lock (mLock)
            {
                int locationId = KioskLocation();
                int? bagId = trackingTag == null ? (int?)null : AvailableBagId(trackingTag);
                CheckCompartmentFree(locationId, compartment);
                var owners = (toolIds ?? new List<int>()).Select(id => (toolId: (int?)id, personalToolId: (int?)null, ownerId: HolderOf(id)))
                    .Concat((personalToolIds ?? new List<int>()).Select(id => (toolId: (int?)null, personalToolId: (int?)id, ownerId: OwnerOf(id)))).ToList();
                if (owners.Any(o => OpenRecords(r => r.ToolInProcess.ToolID == o.toolId && r.ToolInProcess.PersonalToolID == o.personalToolId).Any()))
                    throw Fault(ConditionCodes.InvalidParameterValue, "A tool is in process already");
                ApplyStatusUpdates(statusUpdates);
                var dropped = new List<WcfToolInProcess>();
                foreach (var (toolId, personalToolId, ownerId) in owners)
                {
                    if (toolId.HasValue)
                        mKiosk.Tools[toolId.Value].IssuedTools = new WcfIssuedTool[0]; // returned at the kiosk
                    var record = new KioskRecord
                    {
                        ToolInProcess = new WcfToolInProcess
                        {
                            Id = ++mKiosk.LastId, ToolID = toolId, PersonalToolID = personalToolId, Compartment = compartment, TrackingID = bagId
                        },
                        Step = KioskSteps.DroppedOff, LocationId = locationId, OwnerId = ownerId
                    };
                    mKiosk.Records.Add(record);
                    dropped.Add(record.ToolInProcess);
                }
                return dropped;
            }
        }

        public List<WcfPersonalTool> GetPersonalToolDropOffCandidatesList(int employeeId)
        {
            lock (mLock)
                return mKiosk.PersonalTools.Values.Where(pt => pt.ownerId == employeeId && !OpenRecords(r => r.ToolInProcess.PersonalToolID == pt.tool.Id).Any())
                    .Select(pt => pt.tool).ToList();
        }

        public void DeletePersonalTools(List<WcfPersonalTool> personalTools)
        {
            lock (mLock)
            {
                personalTools.ForEach(pt => OwnerOf(pt.Id));
                personalTools.ForEach(pt => mKiosk.PersonalTools.Remove(pt.Id));
            }
        }

        public List<WcfEmployee> GetEmployeesWithIssuedTools()
        {
            lock (mLock)
                return mKiosk.Tools.Values.SelectMany(t => t.IssuedTools ?? new WcfIssuedTool[0]).Select(i => i.EmployeeId).Distinct()
                    .Where(mKiosk.Employees.ContainsKey).Select(id => mKiosk.Employees[id]).OrderBy(e => e.DisplayName).ToList();
        }

        public List<WcfTrackingBag> TrackingBagPickupListGet()
        {
            lock (mLock)
            {
                int locationId = KioskLocation();
                return OpenRecords(r => r.Step == KioskSteps.DroppedOff && r.LocationId == locationId && r.ToolInProcess.TrackingID.HasValue)
                    .GroupBy(r => r.ToolInProcess.TrackingID.Value)
                    .Select(bag => new WcfTrackingBag
                    {
                        BagTag = mKiosk.BagIdByTag.First(b => b.Value == bag.Key).Key,
                        ToolsInProcess = bag.Select(r => r.ToolInProcess).ToList()
                    }).ToList();
            }
        }

        /// <summary>The courier (the employee at the device) takes the tools to return them where they were dropped off, for their owners.</summary>
        public void PickUpTools(List<int> toolInProcessIds, List<WcfToolStatusUpdate> statusUpdates)
        {
            lock (mLock)
            {
                int locationId = KioskLocation();
                if (!mKiosk.EmployeeAtDevice.TryGetValue(CallerSerial(), out int courierId))
                    throw Fault(ConditionCodes.NoPermission, "Nobody is logged in at the device");
                List<KioskRecord> records = RecordsAt(toolInProcessIds, KioskSteps.DroppedOff, locationId);
                ApplyStatusUpdates(statusUpdates);
                foreach (KioskRecord record in records)
                {
                    record.Step = KioskSteps.PickedUp;
                    record.LocationId = null;
                    record.ToolInProcess.Compartment = null;
                    record.ToolInProcess.RespEmpId = courierId;
                    record.ToolInProcess.DestLocationId = locationId;
                    SetDestination(record, record.OwnerId);
                }
            }
        }

        public void ToolsWaitingToBeReceived(int compartment, int employeeId, List<int> toolInProcessIds)
        {
            lock (mLock)
            {
                int locationId = KioskLocation();
                CheckCompartmentFree(locationId, compartment);
                List<KioskRecord> records = RecordsAt(toolInProcessIds, KioskSteps.PickedUp, null);
                foreach (KioskRecord record in records)
                {
                    record.Step = KioskSteps.WaitingToBeReceived;
                    record.LocationId = locationId;
                    record.ToolInProcess.Compartment = compartment;
                    record.ToolInProcess.RespEmpId = null;
                    record.ToolInProcess.DestLocationId = locationId;
                    SetDestination(record, employeeId);
                }
            }
        }

        /// <summary>The tools go to the employee they waited for (tools are issued to them); their records end.</summary>
        public void ReceiveTools(List<int> toolIds, List<int> personalToolIds)
        {
            lock (mLock)
            {
                int locationId = KioskLocation();
                List<KioskRecord> records = (toolIds ?? new List<int>()).Select(id => WaitingRecord(r => r.ToolInProcess.ToolID == id, locationId))
                    .Concat((personalToolIds ?? new List<int>()).Select(id => WaitingRecord(r => r.ToolInProcess.PersonalToolID == id, locationId))).ToList();
                foreach (KioskRecord record in records)
                {
                    record.Step = KioskSteps.Received;
                    record.ToolInProcess.Compartment = null;
                    if (record.ToolInProcess.ToolID.HasValue)
                        Issue(mKiosk.Tools[record.ToolInProcess.ToolID.Value], record.ToolInProcess.DestEmpId.Value);
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The display streams: the drop-off candidates of an employee (DataKey), the history of a
        /// tool in process (DataKey), and the tools issued to an employee (DataKey) that lock the
        /// employee out: every tool the service holds issued to the employee, those the devices
        /// sent and those issued at kiosks (a device asks only for the tools issued elsewhere).
        /// </summary>
        private Stream PullKioskDbStream(WcfDbStreamRequest request)
        {
            var stream = new MemoryStream();
            lock (mLock)
            {
                switch (request.DataType)
                {
                    case DbStreamDataTypes.ToolDisplays_DropOffCandidates:
                        DbSyncer.WriteRecords(stream, KioskToolsIssuedTo(request.DataKey));
                        break;
                    case DbStreamDataTypes.ToolDisplays_IssuedToolLockOut:
                        DbSyncer.WriteRecords(stream, mTools.Values.Where(t => t.Tool != null && t.IssuedTool?.EmployeeId == request.DataKey)
                            .Select(t => new WcfToolDisplay { Tool = t.Tool, IssuedTools = new[] { t.IssuedTool }, ToolStatuses = t.ToolStatuses, ToolMaintenances = t.ToolMaintenances })
                            .Concat(KioskToolsIssuedTo(request.DataKey)));
                        break;
                    case DbStreamDataTypes.ToolProcessHistory:
                        DbSyncer.WriteRecords(stream, mKiosk.Records.Where(r => r.ToolInProcess.Id == request.DataKey).Select(r => new WcfToolProcessHistory()));
                        break;
                    default:
                        throw NotPlayed();
                }
            }
            stream.Position = 0;
            return stream;
        }

        private string CallerSerial()
        {
            return mSerialBySession.TryGetValue(OperationContext.Current.SessionId, out string serialNumber)
                ? serialNumber
                : throw Fault(ConditionCodes.NoPermission, "The device has not connected");
        }

        /// <summary>The location of the calling kiosk: where it was placed, else where it joined.</summary>
        private int KioskLocation()
        {
            string serialNumber = CallerSerial();
            return mKiosk.LocationOfDevice.TryGetValue(serialNumber, out int locationId)
                ? locationId
                : mDevices.TryGetValue(serialNumber, out WcfDevice device) ? device.InventoryLocationId
                : throw Fault(ConditionCodes.NoPermission, "The device is no kiosk of the site");
        }

        private IEnumerable<WcfToolDisplay> KioskToolsIssuedTo(int employeeId) =>
            mKiosk.Tools.Values.Where(t => t.IssuedTools?.Any(i => i.EmployeeId == employeeId) == true);

        private IEnumerable<KioskRecord> OpenRecords(Func<KioskRecord, bool> filter) => mKiosk.Records.Where(r => r.IsOpen && filter(r));

        private WcfToolDisplay ToolOf(KioskRecord record) => record.ToolInProcess.ToolID.HasValue ? mKiosk.Tools[record.ToolInProcess.ToolID.Value] : null;

        private WcfPersonalTool PersonalToolOf(KioskRecord record) =>
            record.ToolInProcess.PersonalToolID.HasValue && mKiosk.PersonalTools.TryGetValue(record.ToolInProcess.PersonalToolID.Value, out var pt) ? pt.tool : null;

        /// <summary>The id of the tag's bag; faults unless the tag is known and no tool in process is in its bag.</summary>
        private int AvailableBagId(string trackingTag)
        {
            if (!mKiosk.BagIdByTag.TryGetValue(trackingTag ?? "", out int bagId))
                throw Fault(ConditionCodes.NotFound, $"Unknown tracking tag {trackingTag}");
            if (OpenRecords(r => r.ToolInProcess.TrackingID == bagId).Any())
                throw Fault(ConditionCodes.InvalidParameterValue, $"The bag of tag {trackingTag} is in use");
            return bagId;
        }

        /// <summary>Who holds the tool; faults unless it is issued.</summary>
        private int HolderOf(int toolId)
        {
            WcfIssuedTool issue = mKiosk.Tools.TryGetValue(toolId, out WcfToolDisplay tool) ? tool.IssuedTools?.FirstOrDefault() : null;
            return issue != null
                ? issue.EmployeeId
                : throw Fault(ConditionCodes.InvalidParameterValue, $"Tool {toolId} is not issued");
        }

        private void CheckCompartmentFree(int locationId, int compartment)
        {
            if (OpenRecords(r => r.LocationId == locationId && r.ToolInProcess.Compartment == compartment).Any())
                throw Fault(ConditionCodes.InvalidParameterValue, $"Compartment {compartment} is in use");
        }

        /// <summary>Who owns the personal tool; faults for an unknown one.</summary>
        private int OwnerOf(int personalToolId)
        {
            return mKiosk.PersonalTools.TryGetValue(personalToolId, out var pt)
                ? pt.ownerId
                : throw Fault(ConditionCodes.NotFound, $"Unknown personal tool {personalToolId}");
        }

        /// <summary>The open records of the ids, each at the step (and location); faults otherwise.</summary>
        private List<KioskRecord> RecordsAt(List<int> toolInProcessIds, KioskSteps step, int? locationId)
        {
            return toolInProcessIds.Select(id => OpenRecords(r => r.ToolInProcess.Id == id && r.Step == step && (locationId == null || r.LocationId == locationId))
                                                     .SingleOrDefault()
                                                 ?? throw Fault(ConditionCodes.InvalidParameterValue, $"No tool in process {id} {step} here")).ToList();
        }

        private KioskRecord WaitingRecord(Func<KioskRecord, bool> ofTool, int locationId)
        {
            return OpenRecords(r => ofTool(r) && r.Step == KioskSteps.WaitingToBeReceived && r.LocationId == locationId).SingleOrDefault()
                   ?? throw Fault(ConditionCodes.InvalidParameterValue, "The tool does not wait here");
        }

        private void SetDestination(KioskRecord record, int employeeId)
        {
            record.ToolInProcess.DestEmpId = employeeId;
            record.ToolInProcess.DestEmpDisplayName = mKiosk.Employees.TryGetValue(employeeId, out WcfEmployee employee) ? employee.DisplayName : null;
        }

        private void Issue(WcfToolDisplay tool, int employeeId)
        {
            tool.IssuedTools = new[]
            {
                new WcfIssuedTool { Id = ++mKiosk.LastId, ToolId = tool.Tool.ID, LoggingToolId = tool.Tool.ID, EmployeeId = employeeId, Quantity = 1, DateIssued = DateTime.UtcNow }
            };
        }

        /// <summary>Sets or ends (ForceHistoryRecord) the statuses of the kiosk's tools.</summary>
        private void ApplyStatusUpdates(List<WcfToolStatusUpdate> statusUpdates)
        {
            foreach (WcfToolStatusUpdate update in statusUpdates ?? new List<WcfToolStatusUpdate>())
            {
                if (!mKiosk.Tools.TryGetValue(update.ToolStatus.ToolID, out WcfToolDisplay tool))
                    throw Fault(ConditionCodes.NotFound, $"Unknown tool {update.ToolStatus.ToolID}");
                var statuses = (tool.ToolStatuses ?? new WcfToolStatus[0]).Where(s => s.StatusID != update.ToolStatus.StatusID).ToList();
                if (!update.ForceHistoryRecord)
                    statuses.Add(update.ToolStatus);
                tool.ToolStatuses = statuses.ToArray();
            }
        }
    }
}
