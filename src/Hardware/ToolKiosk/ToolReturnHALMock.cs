/*
 * Simulates the tool return kiosk hardware. It builds mock latches and optional drop chute door
 * and scanner mocks from the kiosk setup, and answers the same text command protocol that a
 * controller board would. GetInitializer stores the setup, builds the locker view model and
 * returns an initializer whose result callback, InitializeResult, uses SelectedInitResult to
 * decide whether the door and command interfaces become available and to collect the LatchMock
 * objects. SendCommandToDevice serves one command at a time: commands that arrive meanwhile wait
 * in a queue, and each handler replies on a background task through SendResponse and ends with
 * SendFinish, which releases the busy flag and starts the next queued command. IsDebugMode,
 * switched by a command, adds bracketed status lines and enables door change reports from latch
 * events, while a simulator training event rebuilds the view model and latch subscriptions, and
 * Dispose detaches both.
 */
namespace ToolControlDevice.Hardware.ToolKiosk
{
    using Common;
    using static ToolControlDevice.Events;
    using Microsoft.Practices.Composite.Presentation.Events;
    using Commands;
    using CommandsDralaNix;
    using DropChute;
    using FxLocker;
    using Interfaces;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using ToolControlGUI;
    using ToolControlSystem;
    using ToolControlSystem.Enums;
    using ToolControlSystem.Wcf;

    /// <summary>
    /// Acts as the HAL, as its own command executer and as its own door state provider. The
    /// DoorStateChangeInterface and DoorControlInterface getters hand out this same object, but
    /// only once initialization has succeeded.
    /// </summary>
    public class ToolReturnHALMock : NotifyPropertyChangedBase, IToolReturnHAL, IHardwareCommandExecuter, IDisposable, IFxDoorStateChangeProvider
    {
        #region private fields

        /// <summary>
        /// Kept as the concrete mock type so that DropChuteErrorOnOpen and DropChuteErrorOnClose
        /// can reach its error switches. It stays null unless GetInitializer finds a DropChute item
        /// in the setup.
        /// </summary>
        private DropChuteDoorControllerMock mDropChuteDoorInterface;
        /// <summary>
        /// Created and initialized together with the door mock. DropChuteBarcode reaches the
        /// barcode only when this field holds a DropChuteScannerControllerMock.
        /// </summary>
        private IDropChuteScanner mDropChuteScannerInterface;

        private readonly IDeviceInfo mDeviceInfo;
        /// <summary>
        /// When true, GetInitializer asks the initializer for a five second delay before it
        /// reports; when false, the delay is zero.
        /// </summary>
        private readonly bool mSimulateInitWithWait;

        /// <summary>
        /// Set by InitializeResult. It gates the four interface getters, which return null until it
        /// is true.
        /// </summary>
        private bool mInitializedSuccess;

        /// <summary>
        /// Stored by GetInitializer. mFxSetup below is its ToolReturnSetup, which may be null, so
        /// later reads of the setup use null-conditional access.
        /// </summary>
        private WcfDeviceParameters mDeviceParameters;

        private FxSetupInfo mFxSetup;

        /// <summary>
        /// Backing value for SelectedInitResult. InitializeResult returns it and derives
        /// mInitializedSuccess from it.
        /// </summary>
        private ConditionCodes mSelectedInitResult;

        /// <summary>
        /// Public field switched by SetDebugModeCommand. When true, most handlers emit extra
        /// bracketed status lines, and OnLatchDoorOpenChanged forwards door changes through
        /// DoorStateChangedEvent.
        /// </summary>
        public bool IsDebugMode;

        #endregion private fields

        /// <summary>
        /// Fills the choices for SelectedInitResult and subscribes to the simulator training event
        /// on a background thread. The last Subscribe argument makes the event manager hold a
        /// strong reference to the handler, so Dispose has to unsubscribe or this object stays
        /// reachable through the event.
        /// </summary>
        public ToolReturnHALMock(IDeviceInfo info, bool simulateInitWithWait)
        {
            mDeviceInfo = info;
            mSimulateInitWithWait = simulateInitWithWait;

            InitConditions = new List<ConditionCodes>()
            {
                ConditionCodes.NoFaults,
                ConditionCodes.UnableToReadFromHardware,
                ConditionCodes.MissingConfigurationFile,
                ConditionCodes.ToolKioskMissingSetupInfo
            };

            mDeviceInfo.EventManager.GetEvent<SimulatorDrawerTrainingInfoEvent>().Subscribe(
                OnSimulatorTriggerEvent,
                ThreadOption.BackgroundThread, true);
        }

        /// <summary>
        /// Rebuilds the locker view model from the device info's own parameters, not from the
        /// parameters GetInitializer stored, and then rewires the latch events. DisposeLatches runs
        /// first so that the previous LatchMock objects stop calling OnLatchDoorOpenChanged;
        /// without it, old latches that are still referenced would keep reporting alongside the new
        /// ones.
        /// </summary>
        private void OnSimulatorTriggerEvent(DrawerSignatureCollectionModes a)
        {
            DisposeLatches();

            LockerVM = new FxLockerVM(mDeviceInfo, mDeviceInfo.DeviceParameters.ToolReturnSetup.ModuleItems, createTestMockObjects: true);
            OnPropertyChanged(nameof(LockerVM));

            // Only items whose wrapped object is a LatchMock become latches. Other module items,
            // such as a drop chute, are left out of the list.
            Latches = (from i in LockerVM.Items
                       let latch = i.WrappedItem as LatchMock
                       where latch != null
                       select latch).ToList();

            Latches.ForEach(i => i.DoorOpenChanged += OnLatchDoorOpenChanged);
            OnPropertyChanged(nameof(Latches));
                        
        }

        public FxLockerVM LockerVM { get; private set; }

        #region IToolReturnHAL implementation

        #region events

        /// <summary>
        /// Carries a latch address and whether that latch's door is open. Only
        /// OnLatchDoorOpenChanged raises it, and it does so on a thread pool task.
        /// </summary>
        public event Action<int, bool> DoorStateChangedEvent;

        #endregion events

        #region properties

        /// <summary>
        /// False from GetInitializer until InitializeResult has run. While it is false,
        /// SelectedInitResult can still be changed.
        /// </summary>
        public bool InitializeCompleted { get; private set; }

        /// <summary>
        /// Returns this object only after a successful initialization, so callers cannot reach door
        /// change reporting any earlier. Setting the property throws.
        /// </summary>
        public IFxDoorStateChangeProvider DoorStateChangeInterface
        {
            get
            {
                if (!mInitializedSuccess)
                {
                    return null;
                }
                return this;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Uses the same gating as DoorStateChangeInterface: commands are accepted through this
        /// object only after a successful initialization.
        /// </summary>
        public IHardwareCommandExecuter DoorControlInterface
        {
            get
            {
                if (!mInitializedSuccess)
                {
                    return null;
                }
                return this;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Returns null before success. It also returns null after success when the setup has no
        /// drop chute item, because the door mock was never created.
        /// </summary>
        public IDropChuteDoors DropChuteDoorInterface
        {
            get
            {
                if (mInitializedSuccess)
                {
                    return mDropChuteDoorInterface;
                }
                return null;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Gated like DropChuteDoorInterface, and null in the same cases.
        /// </summary>
        public IDropChuteScanner DropChuteScannerInterface
        {
            get
            {
                if (mInitializedSuccess)
                {
                    return mDropChuteScannerInterface;
                }
                return null;
            }
            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reads give false and writes are ignored while no drop chute door mock exists.
        /// </summary>
        public bool DropChuteErrorOnOpen
        {
            get => mDropChuteDoorInterface?.ErrorOnOpen ?? false;
            set
            {
                if (mDropChuteDoorInterface != null)
                {
                    mDropChuteDoorInterface.ErrorOnOpen = value;
                }
            }
        }

        public bool DropChuteErrorOnClose
        {
            get => mDropChuteDoorInterface?.ErrorOnClose ?? false;
            set
            {
                if (mDropChuteDoorInterface != null)
                {
                    mDropChuteDoorInterface.ErrorOnClose = value;
                }
            }
        }

        /// <summary>
        /// Simulation hook for the barcode that the scanner mock will report. A blank or whitespace
        /// value is stored as null. The change notification is raised even when no scanner mock
        /// exists, and in that case reading returns the marker text.
        /// </summary>
        public string DropChuteBarcode
        {
            get
            {
                DropChuteScannerControllerMock scanner = mDropChuteScannerInterface as DropChuteScannerControllerMock;
                if (scanner != null)
                {
                    return scanner.BarcodeToScan;
                }
                return "NOT SUPPORTED";
            }

            set
            {
                DropChuteScannerControllerMock scanner = mDropChuteScannerInterface as DropChuteScannerControllerMock;
                if (scanner != null)
                {
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        scanner.BarcodeToScan = null;
                    }
                    else
                    {
                        scanner.BarcodeToScan = value;
                    }
                }
                OnPropertyChanged(nameof(DropChuteBarcode));
            }
        }

        public int DeviceId { get; }

        #endregion properties

        #region methods

        /// <summary>
        /// Prepares a new initialization pass. It stores the parameters, builds a new FxLockerVM
        /// with test mock objects from the setup's module items, creates drop chute mocks when a
        /// DropChute item is present, and clears InitializeCompleted. The returned initializer is
        /// told that the init step succeeds; its result comes from InitializeResult, so the outcome
        /// chosen in SelectedInitResult decides what callers see.
        /// </summary>
        public IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters)
        {
            mDeviceParameters = deviceParameters;
            mFxSetup = mDeviceParameters.ToolReturnSetup;

            LockerVM = new FxLockerVM(mDeviceInfo, mFxSetup?.ModuleItems, createTestMockObjects: true);
            OnPropertyChanged(nameof(LockerVM));

            // A setup without module items forces the missing-setup result, which InitializeResult
            // still counts as success. The assignment goes through the property setter, so it
            // raises a notification and is subject to the setter's guard.
            if (mFxSetup?.ModuleItems == null)
            {
                SelectedInitResult = ConditionCodes.ToolKioskMissingSetupInfo;
            }

            // Comparing with true turns the nullable result into false when the setup or its item
            // list is null. The scanner mock is initialized right after it is created.
            if ((mFxSetup?.ModuleItems?.Any(i => i.ItemType == FxModuleItemTypes.DropChute)) == true)
            {
                mDropChuteDoorInterface = new DropChuteDoorControllerMock();
                mDropChuteScannerInterface = new DropChuteScannerControllerMock();
                mDropChuteScannerInterface.Init();
            }

            // Cleared before the initializer is handed out, so SelectedInitResult accepts changes
            // again and watchers can see that a pass is pending.
            InitializeCompleted = false;
            OnPropertyChanged(nameof(InitializeCompleted));

            // With mSimulateInitWithWait the delay is 5 seconds, otherwise 0. InitializeResult is
            // passed as the callback that supplies the result.
            return new HardwareInitializerMock(initWillSucceed: true,
                                               initDelaySeconds: mSimulateInitWithWait ? 5 : 0,
                                               resultGetter: InitializeResult);
        }

        /// <summary>
        /// Result callback for the initializer. NoFaults and ToolKioskMissingSetupInfo both count
        /// as success; any other choice leaves the interfaces null and the latch list empty.
        /// Latches are read from LockerVM, so GetInitializer must have built it first. Example:
        /// choosing UnableToReadFromHardware sets mInitializedSuccess to false, stores an empty
        /// Latches list and returns that code.
        /// </summary>
        private ConditionCodes InitializeResult()
        {
            Log.Write($"Returning simulated hardware initialize result of {mSelectedInitResult}");
            //set our simulated latches which need to be actually build before these lines are called

            mInitializedSuccess = mSelectedInitResult == ConditionCodes.NoFaults ||
                mSelectedInitResult == ConditionCodes.ToolKioskMissingSetupInfo;

            if (mInitializedSuccess)
            {
                Latches = (from i in LockerVM.Items
                           let latch = i.WrappedItem as LatchMock
                           where latch != null
                           select latch).ToList();
                Latches.ForEach(i => i.DoorOpenChanged += OnLatchDoorOpenChanged);
            }
            else
            {
                // An empty list rather than null lets every command handler enumerate Latches.
                // Commands aimed at one address then answer e.
                Latches = new List<LatchMock>();
            }

            OnPropertyChanged(nameof(Latches));

            // Set last, after Latches has been published, so anyone watching InitializeCompleted
            // sees the final latch list. From this point on, SelectedInitResult ignores writes.
            InitializeCompleted = true;
            OnPropertyChanged(nameof(InitializeCompleted));

            return mSelectedInitResult;
        }

        /// <summary>
        /// Forwards door changes that happen outside a command. Door moves caused by a running
        /// command are not reported, and nothing is reported outside debug mode. In debug mode a
        /// closing door is always reported. An opening door is reported only when the key switch is
        /// unlocked and the solenoid is not energized. Example: a latch at address 3 opened by key
        /// raises (3, true).
        /// </summary>
        private void OnLatchDoorOpenChanged(LatchMock latch)
        {
            if (mCommandIsActive)
            {
                return;
            }
            if (IsDebugMode)
            {
                if (!latch.IsDoorOpen  || (latch.IsKeyUnlocked && !latch.IsSolenoidEnergized))
                {
                    // Raised on a thread pool task so that subscribers do not hold up the latch's
                    // own event call. Address and door state are read when the task runs, not when
                    // the change happened.
                    Task.Run(() => DoorStateChangedEvent?.Invoke(latch.Address, latch.IsDoorOpen));
                }
            }
        }

        #region simulation methods

        /// <summary>
        /// Choices for SelectedInitResult, filled once in the constructor.
        /// </summary>
        public List<ConditionCodes> InitConditions { get; }

        /// <summary>
        /// The outcome InitializeResult will report. A write is accepted only if it differs from
        /// the current value and InitializeCompleted is false; any other write is dropped without a
        /// notification.
        /// </summary>
        public ConditionCodes SelectedInitResult
        {
            get => mSelectedInitResult;
            set
            {
                if (mSelectedInitResult != value
                 && !InitializeCompleted)
                {
                    mSelectedInitResult = value;
                    OnPropertyChanged(nameof(SelectedInitResult));
                }
            }
        }

        /// <summary>
        /// Null until the first initialization or simulator event, and a list afterwards. Several
        /// LatchMock objects may share an address. Address 127 is where reset commands move latches
        /// and where set-address commands take them from.
        /// </summary>
        public List<LatchMock> Latches { get; private set; }

        #endregion simulation methods

        #region command methods



        #region IHardwareCommandExecuter implementation

        /// <summary>
        /// Guards mCommandIsActive and the queue together, so checking the busy flag and enqueueing
        /// happen as one step.
        /// </summary>
        private readonly object mCommandActiveLock = new object();
        /// <summary>
        /// Holds commands that arrive while another one is active, in arrival order. SendFinish
        /// takes the next one from here.
        /// </summary>
        private readonly Queue<IHardwareCommandProvider> mCommandQueue = new Queue<IHardwareCommandProvider>();
        /// <summary>
        /// Volatile because OnLatchDoorOpenChanged reads it without taking the lock.
        /// </summary>
        private volatile bool mCommandIsActive;

        /// <summary>
        /// Dispatches one command at a time by its runtime type. On the caller's thread it only
        /// marks the executer busy and starts a task; reply lines reach the provider through
        /// ProcessResponse and completion through Finished, both from background threads. A command
        /// releases the executer only through SendFinish, called directly or through SendOK or
        /// SendError; until then the busy flag stays set and queued commands wait.
        /// </summary>
        public void SendCommandToDevice(IHardwareCommandProvider provider)
        {
            // Shared with the local SendFinish, which stores the dequeued provider here and then
            // dispatches it.
            IHardwareCommandProvider queuedProvider = null;

            // Check and set happen under one lock, so two callers cannot both start a command. If
            // the executer is busy, the provider is queued and the call returns at once without
            // any reply.
            lock (mCommandActiveLock)
            {
                if (mCommandIsActive)
                {
                    mCommandQueue.Enqueue(provider);
                    return;
                }
                mCommandIsActive = true;
            }

            {
                // Only DralaNix providers carry a text payload, so other providers are not logged.
                var p = provider as AbstractDralaNixCommandProvider;
                if (p != null)
                {
                    Log.Write("Sending " + p.Payload);
                }
            }

            {
                // SetDebugModeCommand changes the flag on a task and then answers OK.
                SetDebugModeCommand setDebugCommand = provider as SetDebugModeCommand;
                if (setDebugCommand != null)
                {
                    Task.Run(() =>
                    {
                        IsDebugMode = setDebugCommand.IsDebugMode;
                        SendOK();
                    });

                    return;
                }
                else
                {
                    // GetInstalledLatchNumbersCommand. In debug mode it sends one Present line per
                    // latch not at 127, so an address shared by two latches appears twice, then a
                    // single line for 127 if any latch sits there, and then OK. Outside debug mode
                    // only OK is sent. Example: latches at 1, 2 and 127 give <Latch 1 Present>,
                    // <Latch 2 Present>, <Latch 127 Present> and OK.
                    GetInstalledLatchNumbersCommand getInstalledNumbers = provider as GetInstalledLatchNumbersCommand;
                    if (getInstalledNumbers != null)
                    {
                        Task.Run(() =>
                        {
                            List<int> addresses = (from i in Latches where i.Address != 127 select i.Address).ToList();
                            bool presentReaderCABO1 = Latches.Any(i => i.Address == 127);

                            if (IsDebugMode)
                            {
                                foreach (var address in addresses)
                                {
                                    Thread.Sleep(10);
                                    SendResponse(provider, $"<Latch {address} Present>");
                                }
                                if (presentReaderCABO1)
                                {
                                    Thread.Sleep(10);
                                    SendResponse(provider, $"<Latch {127} Present>");
                                }
                            }
                            SendOK();
                        });

                    }
                    else
                    {
                        // SetLedStateCommand. With AllLeds set, no latch changes and only OK is
                        // sent. Otherwise the LED state goes to every latch, or to each latch at
                        // the given address; an address with no latch still gets OK.
                        SetLedStateCommand setLedState = provider as SetLedStateCommand;
                        if (setLedState != null)
                        {
                            Task.Run(() =>
                            {
                                if (!setLedState.AllLeds)
                                {
                                    if (setLedState.AllAddresses)
                                    {
                                        foreach (var latch in Latches)
                                        {
                                            SetLedState(latch, setLedState.LedNumber, setLedState.LedState);
                                        }
                                    }
                                    else
                                    {
                                        foreach (var latch in Latches.Where(i => i.Address == setLedState.Address))
                                        {
                                            SetLedState(latch, setLedState.LedNumber, setLedState.LedState);
                                        }
                                    }

                                }
                                SendOK();
                            });
                        }
                        else
                        {
                            // GetFirmwareVersionsCommand. Debug mode adds three fixed board lines
                            // and one version line for each distinct address other than 127; OK
                            // ends the command either way.
                            if (provider is GetFirmwareVersionsCommand)
                            {
                                Task.Run(() =>
                                {
                                    if (IsDebugMode)
                                    {
                                        Thread.Sleep(10);
                                        SendResponse(provider, "<CBI V01.10>");
                                        Thread.Sleep(10);
                                        SendResponse(provider, "<I2C 01 V01.00>");
                                        Thread.Sleep(10);
                                        SendResponse(provider, "<I2C 02 V01.00>");

                                        var addresses = (from i in Latches where i.Address != 127 select i.Address).Distinct().ToList();

                                        foreach (var address in addresses)
                                        {
                                            Thread.Sleep(10);
                                            SendResponse(provider, $"<Latch {address} v1.01>");
                                        }
                                    }

                                    SendOK();
                                });
                            }
                            else
                            {
                                // OpenLatchCommand. With AllAddresses it works through the
                                // distinct addresses, 127 included, and energizes one group at a
                                // time. Otherwise it works on the latches at a single address.
                                OpenLatchCommand openLatch = provider as OpenLatchCommand;
                                if (openLatch != null)
                                {
                                    Task.Run(() =>
                                    {
                                        if (openLatch.AllAddresses)
                                        {
                                            List<int> openedLatches = new List<int>();
                                            // Each address is handled completely, including its
                                            // wait, before the next one starts. With three closed
                                            // addresses and a 5 second timeout, the command can
                                            // therefore take about 15 seconds plus the pauses.
                                            foreach (var address in (from s in Latches select s.Address).Distinct().OrderBy(addr => addr).ToList())
                                            {
                                                var matchingLatch = Latches.Where(i => i.Address == address).ToList();
                                                // Only addresses with at least one closed door are
                                                // energized. An address whose doors are all open
                                                // answers DO after 50 ms, without waiting.
                                                if (matchingLatch.Any(ml => !ml.IsDoorOpen))
                                                {
                                                    matchingLatch.ForEach(ml => ml.IsSolenoidEnergized = true);
                                                    var wait = TimeSpan.FromSeconds(openLatch.TimeoutSeconds);

                                                    // Polls every 400 ms until every door at the address
                                                    // is open. Wait returns false once TimeoutSeconds
                                                    // elapse first, and the address then answers DC. The
                                                    // solenoids are released in both cases.
                                                    var waitSomeResult = Task.Run(() =>
                                                    {
                                                        while (matchingLatch.Any(ml => !ml.IsDoorOpen))
                                                        {
                                                            Thread.Sleep(400);
                                                        }
                                                    }).Wait(wait);

                                                    matchingLatch.ForEach(ml => ml.IsSolenoidEnergized = false);

                                                    if (waitSomeResult)
                                                    {
                                                        openedLatches.Add(address);
                                                        // The 800 ms pause after a successful open comes
                                                        // before the LON line, as on the single address
                                                        // path.
                                                        Thread.Sleep(800);
                                                    }
                                                    SendResponse(provider, $"LON {address} {(waitSomeResult ? "DO" : "DC")}");
                                                }
                                                else
                                                {
                                                    Thread.Sleep(50);
                                                    SendResponse(provider, $"LON {address} DO");
                                                }
                                            }

                                            // In debug mode, after a 600 ms pause, each opened
                                            // address whose first latch is still open gets a Door
                                            // Opened line. Address 127 gets an extra 800 ms delay
                                            // when more than one address was opened.
                                            if (IsDebugMode && openedLatches.Count > 0)
                                            {
                                                Thread.Sleep(600);   //let the door open light end, then show the door opened status
                                                foreach (var opened in openedLatches)
                                                {
                                                    var openedLatchStatus = Latches.First(i => i.Address == opened);
                                                    if (openedLatchStatus.IsDoorOpen)
                                                    {
                                                        if (opened == 127 && openedLatches.Count > 1)
                                                        {
                                                            Thread.Sleep(800);
                                                        }
                                                        SendResponse(provider, $"<Door Opened Latch {opened}>");
                                                    }
                                                }
                                            }
                                            SendFinish();
                                        }
                                        else
                                        {
                                            var targetLatches = Latches.Where(i => i.Address == openLatch.Address).ToList();

                                            // No latch at the address answers e, plus a timeout
                                            // line in debug mode. The command then finishes.
                                            if (targetLatches.Count == 0)
                                            {
                                                SendResponse(provider, "e");
                                                if (IsDebugMode)
                                                {
                                                    SendResponse(provider, $"<I2C LON Response Timeout Latch {openLatch.Address}>");
                                                }
                                                SendFinish();
                                                return;
                                            }
                                            else
                                            {
                                                Thread.Sleep(10);
                                                // A zero timeout energizes the latches and answers
                                                // OK without waiting and without releasing them, so
                                                // the solenoids stay energized until a release
                                                // command.
                                                if (openLatch.TimeoutSeconds == 0)
                                                {
                                                    targetLatches.ForEach(ml => ml.IsSolenoidEnergized = true);
                                                    SendOK();
                                                    return;
                                                }
                                                else
                                                {
                                                    // If all doors are already open, the command answers
                                                    // DO without energizing anything.
                                                    if (targetLatches.All(i => i.IsDoorOpen))
                                                    {
                                                        SendResponse(provider, $"LON {openLatch.Address} DO");
                                                        SendFinish();
                                                        return;
                                                    }

                                                    targetLatches.ForEach(ml => ml.IsSolenoidEnergized = true);

                                                    // WaitForDoorState keeps polling while any target
                                                    // door is still closed, and returns true once all of
                                                    // them are open within TimeoutSeconds. Example: with
                                                    // TimeoutSeconds 10 and a door opened after 3 s, DO
                                                    // arrives after about 4 s including the 800 ms
                                                    // pause; if the door never opens, DC arrives after
                                                    // 10 s.
                                                    var success = WaitForDoorState(() => targetLatches.Any(ml => !ml.IsDoorOpen),
                                                                                    openLatch.TimeoutSeconds);

                                                    targetLatches.ForEach(ml => ml.IsSolenoidEnergized = false);

                                                    if (success)
                                                    {
                                                        Thread.Sleep(800);   //let the solenoid open before we indicate it's open
                                                    }
                                                    SendResponse(provider, $"LON {openLatch.Address} {(success ? "DO" : "DC")}");
                                                    if (IsDebugMode && success)
                                                    {
                                                        SendResponse(provider, $"<Door Opened Latch {openLatch.Address}>");
                                                    }
                                                    SendFinish();
                                                }
                                            }
                                        }
                                    });
                                }
                                else
                                {
                                    // GetDoorOpenStatusCommand. The combined form sends one RDS
                                    // line, DO if any latch is open. The per-address form lists
                                    // addresses in ascending order. A single address answers a
                                    // bare DO or DC, or e plus a debug timeout line when no latch
                                    // holds it.
                                    GetDoorOpenStatusCommand doorStatus = provider as GetDoorOpenStatusCommand;
                                    if (doorStatus != null)
                                    {
                                        Task.Run(() =>
                                        {
                                            if (doorStatus.AllAddresses)
                                            {
                                                if (doorStatus.IsCombinedResult)
                                                {
                                                    SendResponse(provider, $"RDS {(Latches.Any(i => i.IsDoorOpen) ? "DO" : "DC")}");
                                                }
                                                else
                                                {
                                                    var addresses = (from s in Latches select s.Address).Distinct().OrderBy(addr => addr).ToList();
                                                    foreach (var address in addresses)
                                                    {
                                                        var matches = Latches.Where(s => s.Address == address).ToList();
                                                        // Addresses other than 127 that are shared by
                                                        // several latches are left out, and for 127 the
                                                        // first latch decides. Example: latches at 1, 2, 2
                                                        // and 127 give lines for 1 and 127 only.
                                                        if (matches.Count == 1 || address == 127)
                                                        {
                                                            SendResponse(provider, $"RDS {address} {(matches.First().IsDoorOpen ? "DO" : "DC")}");
                                                        }
                                                    }
                                                }

                                                SendFinish();
                                                return;
                                            }
                                            else
                                            {
                                                var latch = Latches.FirstOrDefault(i => i.Address == doorStatus.Address);
                                                if (latch == null)
                                                {
                                                    SendResponse(provider, "e");
                                                    if (IsDebugMode)
                                                    {
                                                        SendResponse(provider, $"<I2C RDS Response Timeout Latch {doorStatus.Address}>");
                                                    }
                                                }
                                                else
                                                {
                                                    SendResponse(provider, latch.IsDoorOpen ? "DO" : "DC");
                                                }
                                                SendFinish();
                                            }
                                        });
                                    }
                                    else
                                    {
                                        // ReleaseLatchLockCommand de-energizes solenoids. The all
                                        // form answers OK even when there are no latches; a single
                                        // address without latches answers e.
                                        ReleaseLatchLockCommand releaseLatch = provider as ReleaseLatchLockCommand;
                                        if (releaseLatch != null)
                                        {
                                            Task.Run(() =>
                                            {
                                                if (releaseLatch.AllAddresses)
                                                {
                                                    foreach (var latch in Latches)
                                                    {
                                                        latch.IsSolenoidEnergized = false;
                                                    }
                                                    SendOK();
                                                }
                                                else
                                                {
                                                    var matchingLatches = Latches.Where(i => i.Address == releaseLatch.Address).ToList();
                                                    if (matchingLatches.Count > 0)
                                                    {
                                                        foreach (var latch in matchingLatches)
                                                        {
                                                            latch.IsSolenoidEnergized = false;
                                                        }
                                                        SendOK();
                                                    }
                                                    else
                                                    {
                                                        SendResponse(provider, "e");
                                                        if (IsDebugMode)
                                                        {
                                                            SendResponse(provider, $"<I2C LOF Response Timeout Latch {releaseLatch.Address}>");
                                                        }
                                                        SendFinish();
                                                    }
                                                }
                                            });
                                        }
                                        else
                                        {
                                            // ResetLatchAddressCommand moves latches back to 127.
                                            // Whether 127 was already taken is recorded first, so
                                            // debug mode reports 127 as Added only when it is new.
                                            ResetLatchAddressCommand resetAddress = provider as ResetLatchAddressCommand;
                                            if (resetAddress != null)
                                            {
                                                Task.Run(() =>
                                                {
                                                    bool alreadyHasAddress127 = Latches.Any(i => i.Address == 127);

                                                    // All form: OK is sent before the change, then every
                                                    // latch not at 127 moves there. Example: latches at
                                                    // 1, 1 and 4 with none at 127 give <Latch 1
                                                    // Removed>, <Latch 4 Removed> and <Latch 127 Added>
                                                    // in debug mode.
                                                    if (resetAddress.IsAllAddresses)
                                                    {
                                                        SendResponse(provider, "OK");

                                                        var nonAboLatches = Latches.Where(i => i.Address != 127).ToList();
                                                        var addressesRemoved = nonAboLatches.Select(i => i.Address).Distinct().ToList();
                                                        foreach (var latch in nonAboLatches)
                                                        {
                                                            latch.Address = 127;
                                                        }
                                                        if (IsDebugMode)
                                                        {
                                                            foreach (var address in addressesRemoved.Where(addr => addr != 127))
                                                            {
                                                                Thread.Sleep(10);
                                                                SendResponse(provider, $"<Latch {address} Removed>");
                                                            }
                                                            if (!alreadyHasAddress127 && addressesRemoved.Count > 0)
                                                            {
                                                                Thread.Sleep(10);
                                                                SendResponse(provider, $"<Latch {127} Added>");
                                                            }
                                                        }
                                                        SendFinish();
                                                        return;
                                                    }
                                                    else
                                                    {
                                                        if (resetAddress.Address == 127)   //ADR_RESET not permitted when address is 127
                                                        {
                                                            // Answered with e, plus a syntax line in debug mode.
                                                            SendResponse(provider, "e");
                                                            if (IsDebugMode)
                                                            {
                                                                SendResponse(provider, $"<Command Syntax>");
                                                            }
                                                            SendFinish();
                                                        }
                                                        else
                                                        {

                                                            // Every latch at the address moves to 127. An
                                                            // address with no latch gets a debug timeout line
                                                            // and then e through SendError.
                                                            var targetLatches = Latches.Where(i => i.Address == resetAddress.Address).ToList();
                                                            if (targetLatches.Count > 0)
                                                            {
                                                                foreach (var latch in targetLatches)
                                                                {
                                                                    latch.Address = 127;
                                                                }
                                                                SendResponse(provider, "OK");
                                                                if (IsDebugMode)
                                                                {
                                                                    SendResponse(provider, $"<Latch {resetAddress.Address} Removed>");
                                                                    if (!alreadyHasAddress127)
                                                                    {
                                                                        Thread.Sleep(10);
                                                                        SendResponse(provider, $"<Latch {127} Added>");
                                                                    }
                                                                }
                                                                SendFinish();
                                                                return;
                                                            }
                                                            else
                                                            {
                                                                if (IsDebugMode)
                                                                {
                                                                    SendResponse(provider, $"<I2C ADD RST Response Timeout Address {resetAddress.Address}>");
                                                                }
                                                                SendError();
                                                            }
                                                        }
                                                    }
                                                });
                                            }
                                            else
                                            {
                                                // SetLatchAddressCommand gives the latches waiting
                                                // at 127 the requested address. A target that is
                                                // already in use answers e. If no latch is at 127,
                                                // OK follows a debug timeout line.
                                                SetLatchAddressCommand setAddress = provider as SetLatchAddressCommand;
                                                if (setAddress != null)
                                                {
                                                    Task.Run(() =>
                                                    {
                                                        var targetAddress = setAddress.Address;
                                                        if (Latches.Any(i => i.Address == targetAddress))
                                                        {
                                                            if (IsDebugMode)
                                                            {
                                                                SendResponse(provider, $"<I2C {targetAddress} Duplicate Address>");
                                                            }
                                                            SendError();
                                                            return;
                                                        }
                                                        else
                                                        {
                                                            var targetLatches = Latches.Where(i => i.Address == 127).ToList();
                                                            if (targetLatches.Count == 0)
                                                            {
                                                                if (IsDebugMode)
                                                                {
                                                                    SendResponse(provider, $"<I2C ADD SET Response Timeout Address {127}");
                                                                }
                                                                SendOK();
                                                                return;
                                                            }
                                                            else
                                                            {
                                                                // WaitForDoorState keeps waiting while every latch
                                                                // at 127 is open, and stops as soon as one is
                                                                // closed, for at most 9 seconds. All latches whose
                                                                // doors are closed at that moment take the address,
                                                                // so several closed latches receive the same
                                                                // address. Example: with latch A open and latch B
                                                                // closed at 127, B gets the address at once.
                                                                bool success = WaitForDoorState(() => targetLatches.All(ml => ml.IsDoorOpen), 9);

                                                                var notSet = targetLatches.Where(i => !i.IsDoorOpen).ToList();
                                                                if (notSet.Count > 0)
                                                                {
                                                                    if (IsDebugMode)
                                                                    {
                                                                        SendResponse(provider, $"<Address {targetAddress} Assigned>");
                                                                        Thread.Sleep(10);
                                                                    }
                                                                    //assign the address

                                                                    notSet.ForEach(i => i.Address = targetAddress);
                                                                    // OK is followed by a second OK after 10 ms. In
                                                                    // debug mode an Added line comes next, and a Removed
                                                                    // line for 127 once no latch is left there.
                                                                    SendResponse(provider, "OK");
                                                                    Thread.Sleep(10);
                                                                    //close the doors
                                                                    SendResponse(provider, "OK");

                                                                    if (IsDebugMode)
                                                                    {
                                                                        Thread.Sleep(10);
                                                                        SendResponse(provider, $"<Latch {targetAddress} Added>");

                                                                        if (Latches.Count(i => i.Address == 127) == 0)
                                                                        {
                                                                            Thread.Sleep(10);
                                                                            SendResponse(provider, $"<Latch {127} Removed>");
                                                                        }
                                                                    }
                                                                    SendFinish();
                                                                    return;
                                                                }
                                                            }
                                                        }

                                                        // Reached only when no latch at 127 had a closed
                                                        // door within the 9 seconds. Debug mode reports the
                                                        // wait timeout, and the command still answers OK.
                                                        if (IsDebugMode)
                                                        {
                                                            SendResponse(provider, $"<Door Close Wait Timeout>");
                                                        }
                                                        SendOK();
                                                    });
                                                }
                                                else
                                                {
                                                    // SetLatchAddressSequentialCommand numbers the
                                                    // latches at 127 one address at a time from
                                                    // StartingAddress, staying below 127. A start
                                                    // address that is already in use answers e; if no
                                                    // latch is at 127, the answer is OK.
                                                    SetLatchAddressSequentialCommand sequential = provider as SetLatchAddressSequentialCommand;
                                                    if (sequential != null)
                                                    {
                                                        Task.Run(() =>
                                                        {
                                                            {
                                                                var targetAddress = sequential.StartingAddress;
                                                                if (Latches.Any(i => i.Address == targetAddress))
                                                                {
                                                                    if (IsDebugMode)
                                                                    {
                                                                        SendResponse(provider, $"<I2C {targetAddress} Duplicate Address>");
                                                                    }
                                                                    SendError();
                                                                    return;
                                                                }
                                                                else
                                                                {
                                                                    var targetLatches = Latches.Where(i => i.Address == 127).ToList();
                                                                    if (targetLatches.Count == 0)
                                                                    {
                                                                        if (IsDebugMode)
                                                                        {
                                                                            SendResponse(provider, $"<I2C ADD SEQ Response Timeout Address {127}>");
                                                                        }
                                                                        SendOK();
                                                                        return;
                                                                    }
                                                                    else
                                                                    {
                                                                        List<int> newAddresses = new List<int>();
                                                                        // Each pass waits up to 12 seconds for at least one
                                                                        // remaining latch at 127 to be closed, and gives
                                                                        // every closed one the current address. A pass with
                                                                        // none closed ends the loop. The address then
                                                                        // advances past any address already held. Example:
                                                                        // starting at 3 with a latch already at 4 assigns 3,
                                                                        // skips 4 with a Present line in debug mode, and
                                                                        // offers 5 next.
                                                                        while (targetLatches.Count > 0 && targetAddress < 127)
                                                                        {
                                                                            bool success = WaitForDoorState(() => targetLatches.All(ml => ml.IsDoorOpen), 12);

                                                                            var notSet = targetLatches.Where(i => !i.IsDoorOpen).ToList();
                                                                            if (notSet.Count > 0)
                                                                            {
                                                                                newAddresses.Add(targetAddress);
                                                                                if (IsDebugMode)
                                                                                {
                                                                                    SendResponse(provider, $"<Address {targetAddress} Assigned>");
                                                                                    Thread.Sleep(10);
                                                                                }

                                                                                foreach (var latch in notSet)
                                                                                {
                                                                                    targetLatches.Remove(latch);
                                                                                    latch.Address = targetAddress;
                                                                                }
                                                                            }
                                                                            else
                                                                            {
                                                                                if (IsDebugMode)
                                                                                {
                                                                                    SendResponse(provider, $"<Door Close Wait Timeout>");
                                                                                    Thread.Sleep(10);
                                                                                }
                                                                                break;
                                                                            }
                                                                            targetAddress++;
                                                                            // When no latch at 127 remains, the timeout line is
                                                                            // sent even outside debug mode. Continue then
                                                                            // re-tests the loop condition, which ends the loop.
                                                                            if (targetLatches.Count == 0)
                                                                            {
                                                                                SendResponse(provider, $"<I2C ADD SEQ Response Timeout Address {127}>");
                                                                                continue;
                                                                            }
                                                                            while (Latches.Any(i => i.Address == targetAddress) && targetAddress < 127)
                                                                            {
                                                                                if (IsDebugMode)
                                                                                {
                                                                                    SendResponse(provider, $"<Latch {targetAddress} Present>");
                                                                                }
                                                                                targetAddress++;
                                                                            }
                                                                        }
                                                                        // After the loop OK is sent. Debug mode then lists
                                                                        // each assigned address as Added, and 127 as Removed
                                                                        // when no latch is left there.
                                                                        SendResponse(provider, "OK");
                                                                        Thread.Sleep(10);
                                                                        if (IsDebugMode)
                                                                        {
                                                                            foreach (var address in newAddresses)
                                                                            {
                                                                                SendResponse(provider, $"<Latch {address} Added>");
                                                                            }
                                                                            if (targetLatches.Count == 0)
                                                                            {
                                                                                SendResponse(provider, $"<Latch {127} Removed>");
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            // Reached after the loop. The early returns above
                                                            // finish through SendError or SendOK instead.
                                                            SendFinish();
                                                        });
                                                    }
                                                    else if (provider is GetDoorLockEnergizedStatusCommand || provider is GetExternalSwitchStatusCommand)
                                                    {
                                                        // RLS reads each latch's solenoid (OP energized), RES its
                                                        // key switch (LO when unlocked): combined ("RLS"), one
                                                        // address ("RLS n") or every address ("RLS ALL").
                                                        bool isLockRead = provider is GetDoorLockEnergizedStatusCommand;
                                                        // isActive and StateText choose between the solenoid
                                                        // reading and the key switch reading once, before
                                                        // the task starts. The second word of the payload
                                                        // selects the scope.
                                                        Func<LatchMock, bool> isActive = l => isLockRead ? l.IsSolenoidEnergized : l.IsKeyUnlocked;
                                                        string StateText(bool active) => isLockRead ? (active ? "OP" : "CL") : (active ? "LO" : "HI");
                                                        // A payload with no second word gives null, which
                                                        // means a combined reading over all latches.
                                                        // Example: RLS 3 with an energized latch at 3
                                                        // answers OP, and answers e when no latch is at 3.
                                                        string target = ((AbstractDralaNixCommandProvider)provider).Payload.Split(' ').ElementAtOrDefault(1);
                                                        Task.Run(() =>
                                                        {
                                                            if (target == "ALL")
                                                            {
                                                                // The ALL form lists each distinct address except
                                                                // 127 in ascending order; an address counts as
                                                                // active if any latch at it is active.
                                                                foreach (var address in Latches.Select(l => l.Address).Where(a => a != 127).Distinct().OrderBy(a => a).ToList())
                                                                {
                                                                    SendResponse(provider, $"RES {address} {StateText(Latches.Any(l => l.Address == address && isActive(l)))}");
                                                                }
                                                            }
                                                            else
                                                            {
                                                                // Addresses are compared as text, so a target such
                                                                // as 03 matches no latch.
                                                                var matching = target == null ? Latches : Latches.Where(l => l.Address.ToString() == target).ToList();
                                                                SendResponse(provider, matching.Count == 0 ? "e" : StateText(matching.Any(isActive)));
                                                            }
                                                            SendFinish();
                                                        });
                                                    }
                                                    else if (provider is GetCanBusPowerStatusCommand canBusStatus)
                                                    {
                                                        // The simulated bus has no power fault; RBS ALL adds its status line.
                                                        Task.Run(() =>
                                                        {
                                                            SendResponse(provider, "RBS OK");
                                                            // The payload must equal this exact text; any other
                                                            // form gets only the first line.
                                                            if (canBusStatus.Payload == "RBS ALL")
                                                            {
                                                                SendResponse(provider, "<CAN Bus Power OK>");
                                                            }
                                                            SendFinish();
                                                        });
                                                    }
                                                    else if (provider is GetTcpParametersCommand)
                                                    {
                                                        // The board's address is the one the kiosk setup points at.
                                                        SendResponse(provider, $"<IP Address {mFxSetup?.CbiIpAddress ?? "192.168.255.3"}>");
                                                        // Unlike the other handlers, the address line here
                                                        // is sent on the caller's thread, while SendOK still
                                                        // finishes on a task. The address falls back to a
                                                        // fixed value when there is no setup or no address
                                                        // configured.
                                                        SendOK();
                                                    }
                                                    else
                                                    {
                                                        // For these known but unsimulated commands the
                                                        // executer is released first, so queued commands can
                                                        // proceed, and the caller then receives
                                                        // NotSupportedException.
                                                        if (provider is ChangeLatchAddressCommand ||
                                                            provider is GetButtonBarStatusCommand ||
                                                            provider is ResetTcpToDefaultCommand ||
                                                            provider is SetDhcpHostNameCommand ||
                                                            provider is SetDhcpModeCommand ||
                                                            provider is SetIpAddressCommand ||
                                                            provider is SetPushButtonLedModeCommand)
                                                        {
                                                            SendFinish();
                                                            throw new NotSupportedException();
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            #region utilities

            // Clears the busy flag and calls Finished under the lock, then takes the next queued
            // provider. That provider is dispatched after the lock is released, through a
            // recursive call. When the queue is empty, the command can-execute state is refreshed
            // instead.
            void SendFinish()
            {
                lock (mCommandActiveLock)
                {
                    mCommandIsActive = false;
                    provider.Finished();
                    if (mCommandQueue.Count != 0)
                    {
                        queuedProvider = mCommandQueue.Dequeue();
                    }
                }

                if (queuedProvider != null)
                {
                    SendCommandToDevice(queuedProvider);
                }
                else
                {
                    ThreadHelper.RefreshCommandCanExecute();
                }
            }

            // Replies OK after a 10 ms delay and then finishes, all on a new task. The caller
            // returns at once, so it must not send anything for this command afterwards.
            void SendOK()
            {
                Task.Run(() =>
                {
                    Thread.Sleep(10);   //harware does not respond instantly
                    SendResponse(provider, "OK");
                    SendFinish();
                });
            }
            // Same as SendOK, but replies e.
            void SendError()
            {
                Task.Run(() =>
                {
                    Thread.Sleep(10);   //harware does not respond instantly
                    SendResponse(provider, "e");
                    SendFinish();
                });
            }
            #endregion utilities
        }

        #endregion IHardwareCommandExecuter implementation

        /// <summary>
        /// Reports success to the callback on a thread pool task; no simulated device state is
        /// changed.
        /// </summary>
        public void Shutdown(Action<CommandResults> callback)
        {
            Log.Write("Mock Shutdown");
            Task.Run(() =>
            {
                callback.Invoke(CommandResults.Success);
            });
        }

        /// <summary>
        /// Returns true once waitIfTrueAction turns false within timeoutSeconds, and false on
        /// timeout. A background task polls every 400 ms and sets the event. After the using block
        /// disposes the event, the closed handle check ends the polling, and any exception in the
        /// loop is only logged. Example: timeoutSeconds 12 allows about 30 polls, and a condition
        /// that is already false returns true almost at once.
        /// </summary>
        private static bool WaitForDoorState(Func<bool> waitIfTrueAction, int timeoutSeconds)
        {
            bool success = false;

            using (ManualResetEvent resetEvent = new ManualResetEvent(false))
            {
                TimeSpan timeout = TimeSpan.FromSeconds(timeoutSeconds);

                Task.Run(() =>
                {
                    try
                    {
                        while (!resetEvent.SafeWaitHandle.IsClosed)
                        {
                            if (waitIfTrueAction.Invoke())
                            {
                                Thread.Sleep(400);
                            }
                            else
                            {
                                resetEvent.Set();
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Write(e);
                    }
                });
                success = resetEvent.WaitOne(timeout);
            }
            return success;
        }

        /// <summary>
        /// Only LED 1 and LED 2 are handled. A NoChange state or any other LED number leaves the
        /// latch unchanged.
        /// </summary>
        private static void SetLedState(LatchMock latch, int ledNumber, LedStatesDralaNix ledState)
        {
            if (ledState != LedStatesDralaNix.NoChange)
            {
                if (ledNumber == 1)
                {
                    latch.Led1State = ledState;
                }
                else if (ledNumber == 2)
                {
                    latch.Led2State = ledState;
                }
            }
        }

        /// <summary>
        /// Appends the carriage return that ends each reply line and encodes the text as ASCII, so
        /// any character outside ASCII becomes a question mark. Each call delivers one separate
        /// ProcessResponse.
        /// </summary>
        private static void SendResponse(IHardwareCommandProvider target, string message)
        {
            target.ProcessResponse(Encoding.ASCII.GetBytes(message + "\r"));
        }

        #endregion command methods

        #endregion methods

        #endregion IToolReturnHAL implementation

        /// <summary>
        /// Unsubscribes the strongly held simulator handler and detaches the latch handlers. The
        /// Latches list itself is kept.
        /// </summary>
        public void Dispose()
        {
            Log.Write("Mock Dispose");
            mDeviceInfo.EventManager.GetEvent<SimulatorDrawerTrainingInfoEvent>().Unsubscribe(
                OnSimulatorTriggerEvent);

            DisposeLatches();
        }

        /// <summary>
        /// Only removes the door change handlers, and does nothing while Latches is null.
        /// </summary>
        private void DisposeLatches()
        {
            if (Latches != null)
            {
                Latches.ForEach(i => i.DoorOpenChanged -= OnLatchDoorOpenChanged);
            }
        }
    }
}
