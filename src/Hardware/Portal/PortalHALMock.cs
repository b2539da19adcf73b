#region File Description & Usings
using Common;
using Common.Timers;
using Microsoft.Practices.Composite.Presentation.Events;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.PortalControlBoard;
using ToolControlDevice.Hardware.RfidReaders;
using ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.FileManagement;
using ToolControlHardware.Communication.Commands;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
#endregion

namespace ToolControlDevice.Hardware.Portal
{
    /// <summary>
    /// One instance stands in for every module. All emulated state lives in the fields below and is
    /// announced through OnPropertyChanged using property-name strings, which must match the
    /// property names for GUI bindings to update.
    /// </summary>
    public class PortalHALMock : NotifyPropertyChangedBase, IPortalHAL, IPortalControlCommandExecutor, IDisposable,
        IHardwareCommandExecuter, ITagReader, IPortalAndonController, INumPadInputEventProvider,
        IPortalSwitchReadEventProvider, ISecurityCameraProvider
    {
        #region Member Variables
        private WcfDeviceParameters mDeviceParameters;
        /// <summary>
        /// Chooses the wait passed to HardwareInitializerMock in GetInitializer: 5 when true, 0
        /// when false.
        /// </summary>
        private readonly bool mSimulateInitWithWait;
        /// <summary>
        /// Set only by InitializeResult; while false, every IPortalHAL interface accessor returns
        /// null.
        /// </summary>
        private bool mInitializedSuccess;
        /// <summary>
        /// Supplies the error handler factory, event manager, database connection string, location
        /// and current employee. It must not be null, because the constructor dereferences it for
        /// the commands, the event subscriptions and the tool list.
        /// </summary>
        private readonly IDeviceInfo mDeviceInfo;
        /// <summary>
        /// Created only by CheckForRealCameraHardwareSetting when UseRealCameraHardware is set, and
        /// disposed in Dispose.
        /// </summary>
        private WebCamCVS mRealWebCamHardware;
        #endregion

        #region Early defined stuff

        public string Model { get; } = "Portal Emulator";

        public int MilliSecsToScan { get; set; } = 2000;
        #endregion

        #region Ctor/Dtor
        /// <summary>
        /// Order matters here. The configuration string, camera image path and tool list are set up
        /// before the commands are built. LoadToolDataForDisplay opens a database connection, so
        /// construction throws if the database cannot be reached.
        /// </summary>
        public PortalHALMock(IDeviceInfo info, bool simulateInitWithWait)
        {
            mDeviceInfo = info;
            mSimulateInitWithWait = simulateInitWithWait;
            // RfidReaderWillFail is still false at this point, so this call cannot throw; a null
            // config string gets the default four-antenna settings.
            SetConfiguration(info?.DeviceParameters?.RfidReaderConfig);
            SetCameraImagePathToDefaultIfExists();
            LoadToolDataForDisplay();

            // Each AdvancedCommand pairs CanExecute and Execute delegates with the error handler
            // factory and its own condition location; the toggle commands can always execute.
            FrontDoorToggleStateCommand =
                new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.PortalHALMockFrontDoorToggleState, HandlerType.GUI)
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => FrontDoorToggleStateCommandExecute()
                };

            FrontDoorToggleKeyOverrideCommand =
                new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.PortalHALMockFrontDoorToggleKeyOverride, HandlerType.GUI)
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => FrontDoorToggleKeyOverrideCommandExecute()
                };

            KeyPadPressCommand =
                new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.PortalHALMockKeyPadPress, HandlerType.GUI)
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => KeyPadPressCommandExecute((string)x)
                };

            LightBeamSwitchToggleStateCommand =
                new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.PortalHALMockLightBeamSwitchToggleState, HandlerType.GUI)
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => LightBeamSwitchToggleStateCommandExecute()
                };

            // Enabled only while badge text has been typed, see
            // SendFrontBadgeScanCommandCanExecute.
            SendFrontBadgeScanCommand =
                new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.PortalHALMockSendFrontBadgeScan, HandlerType.GUI, false)
                {
                    CanExecuteDelegate = x => SendFrontBadgeScanCommandCanExecute(),
                    ExecuteDelegate = x => SendFrontBadgeScanCommandExecute()
                };


            CameraSetTempImageCommand =
                new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.PortalHALMockCameraSetTempImage, HandlerType.Database)
                {
                    CanExecuteDelegate = x => CameraSetTempImageCommandCanExecute(),
                    ExecuteDelegate = x => CameraSetTempImageCommandExecute()
                };

            // Clear and save are enabled only while a dialog-chosen temporary image is loaded; the
            // camera command handlers refresh CanExecute after changing that flag.
            CameraClearTempImageCommand =
                new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.PortalHALMockCameraClearTempImage, HandlerType.GUI, false)
                {
                    CanExecuteDelegate = x => CameraClearTempImageCommandCanExecute(),
                    ExecuteDelegate = x => CameraClearTempImageCommandExecute()
                };

            CameraSaveTempImageCommand =
                new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.PortalHALMockCameraSaveTempImage, HandlerType.GUI, false)
                {
                    CanExecuteDelegate = x => CameraSaveTempImageCommandCanExecute(),
                    ExecuteDelegate = x => CameraSaveTempImageCommandExecute()
                };

            ClearWillScanAllToolsCommand =
                new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.PortalHALMockClearWillScanAllTools, HandlerType.GUI)
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => ClearWillScanAllToolsCommandExecute()
                };

            SetWillScanAllEmployeeIssuedToolsCommand =
                new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.PortalHALMockSetWillScanAllEmployeeIssuedTools, HandlerType.GUI)
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => SetWillScanAllEmployeeIssuedToolsCommandExecute()
                };

            SetWillScanAllIssuedToolsCommand =
                new AdvancedCommand(mDeviceInfo.ErrorHandlerFactory, ConditionLocations.PortalHALMockSetWillScanAllIssuedTools, HandlerType.GUI)
                {
                    CanExecuteDelegate = x => true,
                    ExecuteDelegate = x => SetWillScanAllIssuedToolsCommandExecute()
                };

            // Four codes. InitializeResult treats Success and SuccessWithWarnings as success; the
            // other two leave every interface accessor returning null.
            InitConditions = new List<ConditionCodes>
            {
                ConditionCodes.Success, ConditionCodes.HardwareInitFailure, ConditionCodes.RfidReaderInitFailure, ConditionCodes.SuccessWithWarnings
            };


            // The timer must exist before the handler is called, because the handler stops it
            // first. The direct call seeds the LCD with the default text and queues the link and
            // info reports for the first status polls; after that, 60000 ms without an answered
            // command fires it again.
            mControlBoardHeartbeatTimer = new OneShotTimer(OnControlBoardHeartbeatTimerElapsed, 60000);
            OnControlBoardHeartbeatTimerElapsed();

            // The final true keeps strong references to the handlers, and they run on a background
            // thread, so Dispose must unsubscribe both or this instance stays referenced by the
            // event manager.
            mDeviceInfo.EventManager.GetEvent<Events.SimulatorDrawerTrainingInfoEvent>().Subscribe(
                    OnSimulatorTriggerEvent, ThreadOption.BackgroundThread, true);
            mDeviceInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Subscribe(
                OnCurrentEmployeeUpdatedEvent, ThreadOption.BackgroundThread, true);

        }

        /// <summary>
        /// Runs on a background thread. An id of -1 rebuilds the tool list from the database. Any
        /// other id, while AutoSetScanEmployeeIssuedTools is on, marks exactly the tools issued to
        /// that employee for scanning and unmarks every other tool; with the option off, nothing
        /// changes.
        /// </summary>
        private void OnCurrentEmployeeUpdatedEvent(WcfEmployee emp)
        {
            if (emp.Id == -1)
            {
                LoadToolDataForDisplay();
            }
            else
            {
                if (AutoSetScanEmployeeIssuedTools)
                {
                    foreach (var td in ToolData)
                    {
                        if (td.mToolData.IsIssuedForEmployee(emp.Id))
                        {
                            ((TagEmulatorDataDisplay)td).WillScanPortal = true;
                        }
                        else
                        {
                            ((TagEmulatorDataDisplay)td).WillScanPortal = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fed one character at a time with automatic line feeds, so AddCharToLcdText splits it
        /// into 20-character rows and drops anything beyond 83 characters.
        /// </summary>
        private readonly string DefaultLcdText =
                 "                      DralaNix (c) 2001      DRALANIX _                         ";

        /// <summary>
        /// Runs once from the constructor and again whenever 60 s pass with no answered
        /// control-board command. It restores the start-up state: link and info reports are queued
        /// for the next status queries, the LCD is refilled with the default text, and keypad input
        /// is disabled.
        /// </summary>
        private void OnControlBoardHeartbeatTimerElapsed()
        {
            mControlBoardHeartbeatTimer.Stop();

            mReportLink = true;
            mReportInfo = true;
            // Set to empty rather than null because AddCharToLcdText reads its Length.
            LcdDisplayedText = string.Empty;
            for (int idx = 0; idx < DefaultLcdText.Length; idx++)
                AddCharToLcdText(DefaultLcdText[idx], true);
            NumPadInputIsEnabled = false;
        }
        /// <summary>
        /// Nulls the timer and webcam after disposing them, so a second call skips them; the event
        /// subscriptions are released here because they were taken with strong references.
        /// </summary>
        public void Dispose()
        {
            Log.Write("Mock Dispose");

            if(mControlBoardHeartbeatTimer != null)
            {
                mControlBoardHeartbeatTimer.Dispose();
                mControlBoardHeartbeatTimer = null;
            }

            if(mRealWebCamHardware != null)
            {
                mRealWebCamHardware.Dispose();
                mRealWebCamHardware = null;
            }

            mDeviceInfo.EventManager.GetEvent<Events.SimulatorDrawerTrainingInfoEvent>().Unsubscribe(
                OnSimulatorTriggerEvent);
            mDeviceInfo.EventManager.GetEvent<CurrentEmployeeUpdatedEvent>().Unsubscribe(
                OnCurrentEmployeeUpdatedEvent);

        }

        /// <summary>
        /// Raised from a thread-pool task while a status query is answered, carrying either the
        /// latched function-key label or the text entered before ENT.
        /// </summary>
        public event Action<string> NumPadInputEvent;
        /// <summary>
        /// Raised while a status query is answered, after a switch change or command byte 0x1E
        /// latched a report; it carries the door and light-beam states as read at that moment.
        /// </summary>
        public event Action<PortalSwitchStates> SwitchStatesReportedEvent;
        #endregion

        /// <summary>
        /// Stopped by its own elapsed handler and restarted through Reset by each control-board
        /// command answered outside failure mode.
        /// </summary>
        private OneShotTimer mControlBoardHeartbeatTimer;

        private void OnSimulatorTriggerEvent(DrawerSignatureCollectionModes obj)
        {
        }

        #region IPortalHAL
        /// <summary>
        /// This accessor and the four after it return this same instance, cast to the requested
        /// interface, once initialization has succeeded, and null before that or after a failing
        /// result. Their setters always throw NotSupportedException.
        /// </summary>
        public IPortalControlCommandExecutor DoorControlInterface
        {
            get
            {
                if (!mInitializedSuccess)
                    return null;

                return this;
            }
            set { throw new NotSupportedException(); }
        }

        public ITagReader TagReaderInterface
        {
            get
            {
                if (!mInitializedSuccess)
                    return null;

                return this;
            }
            set { throw new NotSupportedException(); }
        }

        public IPortalAndonController AndonInterface
        {
            get
            {
                if (!mInitializedSuccess)
                    return null;

                return this;
            }
            set { throw new NotSupportedException(); }
        }

        public INumPadInputEventProvider NumPadInputInterface
        {
            get
            {
                if (!mInitializedSuccess)
                    return null;

                return this;
            }
            set { throw new NotSupportedException(); }
        }

        public IPortalSwitchReadEventProvider SwitchReadInterface
        {
            get
            {
                if (!mInitializedSuccess)
                    return null;

                return this;
            }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// The only accessor that can return another object: the real webcam when
        /// UseRealCameraHardware is set. That field is null unless
        /// CheckForRealCameraHardwareSetting ran while the flag was on.
        /// </summary>
        public ISecurityCameraProvider SecurityCameraInterface
        {
            get
            {
                if (mInitializedSuccess)
                    return mUseRealCameraHardware ? (ISecurityCameraProvider)mRealWebCamHardware : this;

                return null;
            }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// False from GetInitializer until InitializeResult runs. While true, it freezes
        /// SelectedInitResult, BypassDualBadgeScannerCheck and UseRealCameraHardware.
        /// </summary>
        public bool InitializeCompleted
        {
            get => mInitializeCompleted;
            private set
            {
                mInitializeCompleted = value;
                OnPropertyChanged("InitializeCompleted");
            }
        }

        public List<ConditionCodes> InitConditions { get; }
        #endregion

        #region IHardware
        /// <summary>
        /// Clears InitializeCompleted, which unlocks the pre-init settings again. It returns an
        /// initializer mock that receives InitializeResult and CheckForRealCameraHardwareSetting as
        /// callbacks and a wait of 5 or 0 depending on mSimulateInitWithWait; the device parameters
        /// are only stored.
        /// </summary>
        public IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters)
        {
            mDeviceParameters = deviceParameters;
            InitializeCompleted = false;
            OnPropertyChanged("InitializeCompleted");

            return new HardwareInitializerMock(true, mSimulateInitWithWait ? 5 : 0, InitializeResult, CheckForRealCameraHardwareSetting, "Simulating hardware initialization");
        }

        /// <summary>
        /// Creates the real webcam only when the flag is set; the ConditionInfo argument is not
        /// read.
        /// </summary>
        private void CheckForRealCameraHardwareSetting(ConditionInfo obj)
        {
            if (UseRealCameraHardware)
            {
                mRealWebCamHardware = new WebCamCVS();
            }
        }

        /// <summary>
        /// Turns the GUI-selected code into the initialization outcome. mInitializedSuccess becomes
        /// true only for Success or SuccessWithWarnings, which switches the interface accessors
        /// from null to this instance. Setting InitializeCompleted afterwards locks
        /// SelectedInitResult and the other pre-init options until GetInitializer runs again.
        /// </summary>
        private ConditionCodes InitializeResult()
        {
            Log.Write(string.Format("Returning simulated hardware initialize result of {0}", mSelectedInitResult));

            mInitializedSuccess = mSelectedInitResult == ConditionCodes.Success ||
                                mSelectedInitResult == ConditionCodes.SuccessWithWarnings;
            InitializeCompleted = true;
            OnPropertyChanged("InitializeCompleted");

            return mSelectedInitResult;
        }

        private bool mInitializeCompleted;
        private string mConfigurationString;
        private ConditionCodes mSelectedInitResult;

        /// <summary>
        /// Ignored once initialization has completed, so the reported result cannot change after
        /// InitializeResult has returned it.
        /// </summary>
        public ConditionCodes SelectedInitResult
        {
            get => mSelectedInitResult;
            set
            {
                if (mSelectedInitResult != value && !InitializeCompleted)
                {
                    mSelectedInitResult = value;
                    OnPropertyChanged("SelectedInitResult");
                }
            }
        }

        public int DeviceId => 0;

        public string GetConfigurationString()
        {
            return mConfigurationString;
        }

        /// <summary>
        /// Answers Success on the thread pool, so the callback never runs on the caller's thread;
        /// nothing is stopped or released here.
        /// </summary>
        public void Shutdown(Action<CommandResults> callback)
        {
            Log.Write("Mock Shutdown");

            Task.Run(() =>
            {
                callback(CommandResults.Success);
            });
        }

        /// <summary>
        /// Runs portal commands one at a time. If one is in flight, the new one is queued and the
        /// method returns. Otherwise the in-flight flag is set under the lock, and the command is
        /// started outside it with OnPortalCommandFinishedCallback as its completion.
        /// </summary>
        public void SendCommandToDevice(AbstractPortalControlCommand portalCommand)
        {
            lock (mPortalCommandQueueLock)
            {
                if (mPortalCommandInFlight)
                {
                    Log.Write(Log.Type.FILE, "Got request send portal command to control board while waiting for previous command response ... queue the command");
                    mPortalCommandQueue.Enqueue(portalCommand);
                    return;
                }
                
                mPortalCommandInFlight = true;
            }

            portalCommand.Start(this, OnPortalCommandFinishedCallback);
        }

        /// <summary>
        /// Clears the in-flight flag before dequeuing, so the SendCommandToDevice call below starts
        /// the next command instead of queueing it again. The lock is reentrant, so that call can
        /// take it again while it is held here; the result argument is not inspected.
        /// </summary>
        private void OnPortalCommandFinishedCallback(ConditionInfo result)
        {
            lock (mPortalCommandQueueLock)
            {
                mPortalCommandInFlight = false;

                if (mPortalCommandQueue.Count > 0)
                {
                    SendCommandToDevice(mPortalCommandQueue.Dequeue());
                }
            }
        }

        /// <summary>
        /// Guards mCommandIsActive and mCommandQueue. Monitor locks are reentrant, which the
        /// dequeue calls made while holding this lock rely on.
        /// </summary>
        private readonly object mCommandActiveLock = new object();
        /// <summary>
        /// True from the moment a provider is accepted until its reply path clears it and hands
        /// over to the next queued provider.
        /// </summary>
        private volatile bool mCommandIsActive;
        /// <summary>
        /// Providers that arrived while another was active, sent later in arrival order.
        /// </summary>
        private readonly Queue<IHardwareCommandProvider> mCommandQueue = new Queue<IHardwareCommandProvider>();

        private readonly Queue<AbstractPortalControlCommand> mPortalCommandQueue = new Queue<AbstractPortalControlCommand>();
        private readonly object mPortalCommandQueueLock = new object();
        /// <summary>
        /// Guarded by mPortalCommandQueueLock and cleared only by OnPortalCommandFinishedCallback.
        /// </summary>
        private bool mPortalCommandInFlight;

        /// <summary>
        /// Decides which object SecurityCameraInterface returns; it can change only before
        /// initialization completes.
        /// </summary>
        private bool mUseRealCameraHardware;

        /// <summary>
        /// Emulates the control board for one provider at a time. While the board is busy, the
        /// provider is queued and the call returns at once; otherwise it is marked active and
        /// answered according to its HardwareCommands value. In the reply paths below, the active
        /// flag is cleared, a single ACK byte is processed, Finished is called and the next queued
        /// provider is sent, all under mCommandActiveLock.
        /// </summary>
        public void SendCommandToDevice(IHardwareCommandProvider provider)
        {
            lock (mCommandActiveLock)
            {
                if (mCommandIsActive)
                {
                    mCommandQueue.Enqueue(provider);
                    return;
                }

                mCommandIsActive = true;
            }

            // Failure mode: the caller's thread is blocked for the provider's own timeout, and the
            // provider is finished without ProcessResponse, so it receives no reply. The heartbeat
            // timer is not reset, so the default LCD screen returns once a minute passes.
            if (CbiWillFail)
            {
                System.Threading.Thread.Sleep(provider.TimeoutMillisecs);

                lock (mCommandActiveLock)
                {
                    mCommandIsActive = false;
                    provider.Finished();
                    if (mCommandQueue.Count > 0)
                    {
                        SendCommandToDevice(mCommandQueue.Dequeue());
                    }
                }
            }
            else
            {
                // Every answered command counts as traffic and pushes the one-minute heartbeat
                // back.
                mControlBoardHeartbeatTimer.Reset();
                
                HardwareCommands cmd = provider.GetHardwareCommand();

                // A status query delivers at most one pending item, in this order of priority:
                // link report, info report, function key, entered text, switch change. Anything
                // else still pending waits for the following polls. When nothing is pending, the
                // query is simply acknowledged.
                if (cmd == HardwareCommands.CtrlBoardStatusQuery)
                {
                    // The link report comes first. Since the heartbeat handler sets it, the first
                    // poll after start-up or after 60 s of silence gets it. The reply is the same
                    // single ACK byte as in every other branch; only the log line differs.
                    if (mReportLink)
                    {
                        mReportLink = false;
                        // Each reply waits 10 ms on the thread pool, so the provider is answered
                        // after SendCommandToDevice has already returned to its caller.
                        Task.Run(() =>
                        {
                            System.Threading.Thread.Sleep(10);
                            Log.Write($"Portal Mock reporting LNK event");
                            // mCommandIsActive is cleared before the queued provider is sent, so
                            // that call is accepted instead of being queued again.
                            lock (mCommandActiveLock)
                            {
                                mCommandIsActive = false;
                                provider.ProcessResponse(new byte[] { HardwareInterface.ACK });
                                provider.Finished();
                                if (mCommandQueue.Count > 0)
                                {
                                    SendCommandToDevice(mCommandQueue.Dequeue());
                                }
                            }
                        });
                    }
                    else if (mReportInfo)
                    {
                        mReportInfo = false;
                        Task.Run(() =>
                        {
                            System.Threading.Thread.Sleep(10);
                            Log.Write($"Portal Mock reporting version HM60tMC1 event");
                            lock (mCommandActiveLock)
                            {
                                mCommandIsActive = false;
                                provider.ProcessResponse(new byte[] { HardwareInterface.ACK });
                                provider.Finished();
                                if (mCommandQueue.Count > 0)
                                {
                                    SendCommandToDevice(mCommandQueue.Dequeue());
                                }
                            }
                        });
                    }
                    else if (mKeyPadFunctionInputLatched)
                    {
                        // Function keys are reported before entered text. After the event, both
                        // latched strings are emptied.
                        mKeyPadFunctionInputLatched = false;
                        Task.Run(() =>
                        {
                            System.Threading.Thread.Sleep(10);
                            // The event is raised outside the lock, before the ACK is processed,
                            // so subscribers see the input before the provider finishes.
                            NumPadInputEvent?.Invoke(mLatchedUserEnteredFunctionKey);
                            mLatchedUserEnteredNumPadBuffer = string.Empty;
                            mLatchedUserEnteredFunctionKey = string.Empty;
                            lock (mCommandActiveLock)
                            {
                                mCommandIsActive = false;
                                provider.ProcessResponse(new byte[] { HardwareInterface.ACK });
                                provider.Finished();
                                if (mCommandQueue.Count > 0)
                                {
                                    SendCommandToDevice(mCommandQueue.Dequeue());
                                }
                            }
                        });
                    }
                    else if (mKeyPadTextInputLatched)
                    {
                        mKeyPadTextInputLatched = false;
                        Task.Run(() =>
                        {
                            System.Threading.Thread.Sleep(10);
                            NumPadInputEvent?.Invoke(mLatchedUserEnteredNumPadBuffer);
                            mLatchedUserEnteredNumPadBuffer = string.Empty;
                            lock (mCommandActiveLock)
                            {
                                mCommandIsActive = false;
                                provider.ProcessResponse(new byte[] { HardwareInterface.ACK });
                                provider.Finished();
                                if (mCommandQueue.Count > 0)
                                {
                                    SendCommandToDevice(mCommandQueue.Dequeue());
                                }
                            }
                        });
                    }
                    else if (mSwitchEventLatched)
                    {
                        mSwitchEventLatched = false;
                        Task.Run(() =>
                        {
                            System.Threading.Thread.Sleep(10);
                            // The states are read when the task runs, so a switch changed during
                            // the 10 ms wait is reported with its newer value.
                            SwitchStatesReportedEvent?.Invoke(new PortalSwitchStates()
                            {
                                FrontDoorSwitchIsOpen = FrontDoorSwitchIsOpen,
                                LightBeamSwitchIsBroken = LightBeamSwitchIsBlocked
                            });

                            lock (mCommandActiveLock)
                            {
                                mCommandIsActive = false;
                                provider.ProcessResponse(new byte[] { HardwareInterface.ACK });
                                provider.Finished();
                                if (mCommandQueue.Count > 0)
                                {
                                    SendCommandToDevice(mCommandQueue.Dequeue());
                                }
                            }
                        });
                    }
                    else
                    {
                        Task.Run(() =>
                        {
                            System.Threading.Thread.Sleep(10);
                            lock (mCommandActiveLock)
                            {
                                mCommandIsActive = false;
                                provider.ProcessResponse(new byte[] { HardwareInterface.ACK });
                                provider.Finished();
                                if (mCommandQueue.Count > 0)
                                {
                                    SendCommandToDevice(mCommandQueue.Dequeue());
                                }
                            }
                        });
                    }

                }
                else if (cmd == HardwareCommands.CtrlBoardAlarmQuery)
                {
                    Task.Run(() =>
                    {
                        System.Threading.Thread.Sleep(10);
                        lock (mCommandActiveLock)
                        {
                            mCommandIsActive = false;
                            provider.ProcessResponse(new byte[] { HardwareInterface.ACK });
                            provider.Finished();
                            if (mCommandQueue.Count > 0)
                            {
                                SendCommandToDevice(mCommandQueue.Dequeue());
                            }
                        }
                    });
                }
                else if (cmd == HardwareCommands.CtrlBoardCommandQuery)
                {
                    // The payload is walked from index 8. Each byte's top bit is cleared in place
                    // in the provider's array before it is matched, so 0x9E is handled like 0x1E.
                    // Bytes matching none of the listed values are printed to the LCD, and 0x03
                    // ends the walk.
                    byte[] payload = provider.GetCommandPayload();

                    int idx = 8;
                    while (idx < payload.Length)
                    {
                        byte command = (payload[idx++] &= 0x7F);
                        // 0x1C unlocks the door only when the next two bytes, after masking, are
                        // 0x30 then 0x31. A mismatching byte is consumed rather than parsed again.
                        // The unlock runs as its own task, so its 8 s wait does not delay the ACK.
                        if(command == 0x1C)
                        {
                            if ((payload[idx++] & 0x7F) != 0x30)
                                continue;
                            if ((payload[idx++] & 0x7F) != 0x31)
                                continue;
                            Task.Run(() => OpenTempDoor());
                        }
                        else if (command == 0x1E)
                        {
                            // Requests a switch report on the next status query, even if no switch
                            // changed.
                            mSwitchEventLatched = true;
                        }
                        else if (command == 0x13)
                        {
                            // The two bytes after 0x13, and the one after 0x1A, are skipped
                            // without being read.
                            idx++;
                            idx++;
                        }
                        else if (command == 0x1A)
                        {
                            idx++;
                        }
                        else if (command == 0x0C)
                        {
                            // 0x0C clears the LCD and turns keypad echo back to the typed
                            // characters; 0x0B below masks the echo with '*'.
                            LcdDisplayedText = string.Empty;
                            mHideKeyPadEcho = false;
                        }
                        else if (command == 0x0B)
                        {
                            mHideKeyPadEcho = true;
                        }
                        else if (command == 0x09)
                        {
                            // Keypad entry stays enabled until ENT, a function key or the
                            // heartbeat handler disables it.
                            NumPadInputIsEnabled = true;
                        }
                        else if (command == 0x0E)
                        {
                        }
                        else if (command == 0x0F)
                        {
                        }
                        else if (command == 0x11)
                        {
                        }
                        else if (command == 0x16)
                        {
                        }
                        else if (command == 0x03)
                        {
                            //Terminate Command
                            break;
                        }
                        else if (command == 0x1D)
                        {
                        }
                        else if (command == 0x1F)
                        {
                        }                
                        else
                        {
                            // Printed with automatic row breaks; characters beyond the
                            // 83-character limit are silently dropped.
                            AddCharToLcdText((char)command);
                        }
                    }
                    // The ACK follows parsing, so any LCD and flag changes are already made when
                    // the provider finishes.
                    Task.Run(() =>
                    {
                        System.Threading.Thread.Sleep(10);
                        lock (mCommandActiveLock)
                        {
                            mCommandIsActive = false;
                            provider.ProcessResponse(new byte[] { HardwareInterface.ACK });
                            provider.Finished();
                            if (mCommandQueue.Count > 0)
                            {
                                SendCommandToDevice(mCommandQueue.Dequeue());
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Unlocks for 8000 ms, then relocks, blocking only the task thread it runs on. Overlapping
        /// unlocks relock 8 s after the earliest one, because that call's relock is not cancelled
        /// by the later one.
        /// </summary>
        private void OpenTempDoor()
        {
            FrontDoorIsLocked = false;
            System.Threading.Thread.Sleep(8000);
            FrontDoorIsLocked = true;
        }

        #endregion

        #region ITagReader
        /// <summary>
        /// Blocks for the requested time, then returns the tags of all tools marked WillScanPortal
        /// that have a tag. millisecToRead is used as given; MilliSecsToScan plays no part here.
        /// </summary>
        public RfidReadSet ReadTags(int millisecToRead)
        {
            // While RfidReaderWillFail is set, each reader method in this region, and
            // SetAndonLightState, throws a plain Exception before doing anything else.
            if (RfidReaderWillFail)
            {
                throw new Exception("Emulator requested failure on RFID reader module access");
            }

            System.Threading.Thread.Sleep(millisecToRead);
            return new RfidReadSet(mToolData.Where(td => td.WillScanPortal && td.Tag != null).Select(td => td.Tag).ToList());
        }

        public string GetReaderInfo()
        {
            if (RfidReaderWillFail)
            {
                throw new Exception("Emulator requested failure on RFID reader module access");
            }
            return "This is a software simulated RFID tag reader";
        }

        public void ConfigureRegion()
        {
            if (RfidReaderWillFail)
            {
                throw new Exception("Emulator requested failure on RFID reader module access");
            }
        }

        /// <summary>
        /// Null gets a default ImpinjReaderSettings with antenna ports 1 to 4, each at RxDbm -80
        /// and TxDbm 32.5, serialized to a string. Any other string is stored unchecked and
        /// returned as-is by GetConfigurationString.
        /// </summary>
        public void SetConfiguration(string serializedConfigString)
        {
            if (RfidReaderWillFail)
            {
                throw new Exception("Emulator requested failure on RFID reader module access");
            }

            if (serializedConfigString == null)
            {
                Log.Write("Emulator received null config string, manually creating default values");
                //just manually create a new one for the first time through
                ImpinjReaderSettings r = new ImpinjReaderSettings();
                r.AntennaSettings = new List<ImpinjAntennaSettings>();
                for (int i = 1; i <= 4; i++)
                    r.AntennaSettings.Add(new ImpinjAntennaSettings()
                    {
                        Port = i, RxDbm = -80, TxDbm = 32.5
                    });
                serializedConfigString = ImpinjReaderSettingsSerializer.SerializeToString(r);
            }

            mConfigurationString = serializedConfigString;
        }

        public void SetGpOutput(int portNumber, bool state)
        {
            if (RfidReaderWillFail)
            {
                throw new Exception("Emulator requested failure on RFID reader module access");
            }
        }
        #endregion

        /// <summary>
        /// Guarded by the reader failure flag rather than a light-specific one. Orange is always
        /// switched off, because this call has no orange parameter.
        /// </summary>
        public void SetAndonLightState(bool greenIsOn, bool redIsOn)
        {
            if (RfidReaderWillFail)
            {
                throw new Exception("Emulator requested failure on RFID reader module access");
            }

            AndonGreenLightIsActive = greenIsOn;
            AndonRedLightIsActive = redIsOn;
            AndonOrangeLightIsActive = false;
        }

        #region Public data access
        /// <summary>
        /// Defaults to true. Like UseRealCameraHardware, it can change only while initialization
        /// has not completed.
        /// </summary>
        private bool mBypassDualBadgeScannerCheck = true;
        public bool BypassDualBadgeScannerCheck
        {
            get => mBypassDualBadgeScannerCheck;
            set
            {
                if (!mInitializeCompleted)
                {
                    mBypassDualBadgeScannerCheck = value;
                    OnPropertyChanged("BypassDualBadgeScannerCheck");
                    
                }
            }
        }

        public bool UseRealCameraHardware
        {
            get => mUseRealCameraHardware;
            set
            {
                if (!mInitializeCompleted)
                {
                    mUseRealCameraHardware = value;
                    OnPropertyChanged("UseRealCameraHardware");
                }
            }
        }

        /// <summary>
        /// Starts locked and is changed only by OpenTempDoor.
        /// </summary>
        private bool mFrontDoorIsLocked = true;

        public bool FrontDoorIsLocked
        {
            get => mFrontDoorIsLocked;
            private set
            {
                mFrontDoorIsLocked = value;
                OnPropertyChanged("FrontDoorIsLocked");
            }
        }

        public ICommand FrontDoorToggleKeyOverrideCommand { get; }

        /// <summary>
        /// Toggles the key override, which lets the door switch open while the door is locked.
        /// </summary>
        private void FrontDoorToggleKeyOverrideCommandExecute()
        {
            IsKeyBypassed = !IsKeyBypassed;
        }

        private bool mIsKeyBypassed;
        public bool IsKeyBypassed
        {
            get => mIsKeyBypassed;
            set
            {
                mIsKeyBypassed = value;
                OnPropertyChanged("IsKeyBypassed");
            }
        }

        public ICommand FrontDoorToggleStateCommand { get; }

        /// <summary>
        /// Closing is always allowed. Opening needs the door unlocked by OpenTempDoor or the key
        /// override; otherwise the press does nothing.
        /// </summary>
        private void FrontDoorToggleStateCommandExecute()
        {
            if (FrontDoorSwitchIsOpen)
            {
                FrontDoorSwitchIsOpen = false;
            }
            else
            {
                if (FrontDoorIsLocked == false || (IsKeyBypassed == true))
                {
                    FrontDoorSwitchIsOpen = true;
                }
            }
        }


        
        private bool mFrontDoorSwitchIsOpen;
        /// <summary>
        /// A real change latches a switch report for the next status query; setting the same value
        /// again latches nothing.
        /// </summary>
        public bool FrontDoorSwitchIsOpen
        {
            get => mFrontDoorSwitchIsOpen;
            set
            {
                if (value != mFrontDoorSwitchIsOpen)
                {
                    mSwitchEventLatched = true;
                    mFrontDoorSwitchIsOpen = value;
                    OnPropertyChanged("FrontDoorSwitchIsOpen");
                }
            }
        }

        public ICommand LightBeamSwitchToggleStateCommand { get; }
        private void LightBeamSwitchToggleStateCommandExecute()
        {
            LightBeamSwitchIsBlocked = !LightBeamSwitchIsBlocked;
        }

        private bool mLightBeamSwitchIsBlocked;
        /// <summary>
        /// Same latching rule as FrontDoorSwitchIsOpen: only a real change queues a switch report.
        /// </summary>
        public bool LightBeamSwitchIsBlocked
        {
            get => mLightBeamSwitchIsBlocked;
            set
            {
                if (value != mLightBeamSwitchIsBlocked)
                {
                    mSwitchEventLatched = true;
                    mLightBeamSwitchIsBlocked = value;
                    OnPropertyChanged("LightBeamSwitchIsBlocked");
                }
            }
        }

        /// <summary>
        /// Set by either switch setter or by command byte 0x1E, and cleared by the status query
        /// that reports it.
        /// </summary>
        private bool mSwitchEventLatched;

        /// <summary>
        /// 30 labels in six rows of five. Digits, '-' and '/' are typed, BS and ENT edit the entry,
        /// and every other label is latched as a function key.
        /// </summary>
        public List<string> KeyPadButtons { get; } = new List<string>
                    {
                        "1", "2", "3", "XA", "XB",
                        "4", "5", "6", "XC", "XD",
                        "7", "8", "9", "XE", "XF",
                        "BS", "0", "ENT", "XG", "XH",
                        "-", "/", "XI", "XJ", "XK",
                        "XL", "XM", "XN", "XO","XP"
                    };

        /// <summary>
        /// Text typed since the last ENT or function key, at most 14 characters, echoed on the LCD.
        /// </summary>
        private string mUserEnteredNumPadBuffer = "";
        /// <summary>
        /// Snapshot taken by ENT and raised through NumPadInputEvent by the next status query.
        /// </summary>
        private string mLatchedUserEnteredNumPadBuffer = "";
        private string mLatchedUserEnteredFunctionKey = "";
        /// <summary>
        /// Both latch flags are cleared only by the status-query branch that reports them.
        /// </summary>
        private bool mKeyPadTextInputLatched;
        private bool mKeyPadFunctionInputLatched;

        public ICommand KeyPadPressCommand { get; }
        /// <summary>
        /// Ignored entirely while CbiWillFail is set. Example: with input enabled, pressing 1, 2
        /// and then ENT makes the next status query raise NumPadInputEvent with "12", and input
        /// stays disabled until command byte 0x09 arrives.
        /// </summary>
        private void KeyPadPressCommandExecute(string buttonText)
        {
            if (CbiWillFail)
            {
                return;
            }
            if (buttonText == "BS")
            {
                // Does nothing on an empty buffer, so BS never erases LCD text that came from the
                // board.
                if (mUserEnteredNumPadBuffer.Length > 0 && NumPadInputIsEnabled)
                {
                    LcdDisplayedText = DeleteCharsFromEnd(LcdDisplayedText, 1);
                    mUserEnteredNumPadBuffer = DeleteCharsFromEnd(mUserEnteredNumPadBuffer, 1);
                }
            }
            else if (buttonText == "ENT")
            {
                if (NumPadInputIsEnabled)
                {
                    mLatchedUserEnteredNumPadBuffer = mUserEnteredNumPadBuffer;
                    mUserEnteredNumPadBuffer = string.Empty;
                    mKeyPadTextInputLatched = true;
                    NumPadInputIsEnabled = false;
                }
            }
            else if (int.TryParse(buttonText, out _) || buttonText == "-" || buttonText == "/")
            {
                // Typing stops at 14 characters, or when AddCharToLcdText refuses the character
                // because it would need a row break or the display is full. A refused character is
                // not added to the buffer either. While echo is hidden, the LCD gets '*' but the
                // buffer keeps the real character.
                if(mUserEnteredNumPadBuffer.Length < 14)
                    if ((NumPadInputIsEnabled && AddCharToLcdText(mHideKeyPadEcho ? '*' : buttonText[0], false)))
                    {
                        mUserEnteredNumPadBuffer += buttonText;
                    }
            }
            else
            {
                // Function keys are accepted even while input is disabled, and they discard any
                // typed text.
                mUserEnteredNumPadBuffer = string.Empty;
                mKeyPadFunctionInputLatched = true;
                mLatchedUserEnteredFunctionKey = buttonText;
                NumPadInputIsEnabled = false;
            }
        }

        /// <summary>
        /// Removes numChars characters, plus one more when the text ends with a line break, so the
        /// break and the character before it go together. Example: "12\n" with numChars 1 becomes
        /// "1". Text shorter than the count removed makes Substring throw.
        /// </summary>
        private string DeleteCharsFromEnd(string text, int numChars)
        {
            if (text.EndsWith("\n"))
            {
                numChars++;
            }
            return text.Substring(0, text.Length - numChars);
        }

        private bool mNumPadInputIsEnabled;
        /// <summary>
        /// Enabled by command byte 0x09; disabled by ENT, any function key and the heartbeat
        /// handler.
        /// </summary>
        public bool NumPadInputIsEnabled
        {
            get => mNumPadInputIsEnabled;
            private set
            {
                mNumPadInputIsEnabled = value;
                OnPropertyChanged("NumPadInputIsEnabled");
            }
        }

        private string mLcdDisplayedText;
        /// <summary>
        /// Holds at most 83 characters: four rows of 20 with a '\n' between rows.
        /// </summary>
        public string LcdDisplayedText
        {
            get => mLcdDisplayedText;
            private set
            {
                mLcdDisplayedText = value;
                OnPropertyChanged("LcdDisplayedText");
            }
        }

        /// <summary>
        /// Set by the heartbeat handler; each is cleared by the status query that reports it.
        /// </summary>
        private bool mReportLink;
        private bool mReportInfo;

        /// <summary>
        /// Set by command byte 0x0B and cleared by 0x0C; while true, keypad echo shows '*'.
        /// </summary>
        private bool mHideKeyPadEcho = false;
        

        /// <summary>
        /// Appends one character to the four-row LCD text and reports whether it was added. Lengths
        /// 20, 41 and 62 are row ends: with autoLineFeed a '\n' goes in first, and without it the
        /// character is refused. At 83 characters (4 × 20 plus 3 breaks) nothing more fits.
        /// Example: at length 20, adding 'X' gives "…\nX" with length 22.
        /// </summary>
        private bool AddCharToLcdText(char character, bool autoLineFeed = true)
        {
            if (LcdDisplayedText.Length == 83)
                return false;

            if (LcdDisplayedText.Length == 20 ||
                        LcdDisplayedText.Length == 41 ||
                        LcdDisplayedText.Length == 62)
            {
                if (autoLineFeed)
                {
                    LcdDisplayedText += "\n";
                    LcdDisplayedText += character;
                    return true;
                }
                else
                    return false;
            }
            else
            {
                LcdDisplayedText += character;
                return true;
            }
        }

        private bool mDebugImageOutEnabled;
        private string mCameraTestImagePath;
        /// <summary>
        /// True only while a dialog-chosen image replaces the default one; it gates the clear and
        /// save commands.
        /// </summary>
        private bool mCameraTempImageLoaded;

        /// <summary>
        /// Delivers one image per call. The test image is read synchronously from
        /// CameraTestImagePath and passed to the callback on the thread pool, or null is passed
        /// while CamerasWillFail is set. With no path set, it throws ToolControlException with
        /// ImageNotAvailable instead.
        /// </summary>
        public void SetImageReadyCallback(Action<BitmapSource> imageReadyCallback)
        {
            BitmapSource image;
            if (CameraTestImagePath != null)
            {
                if (CamerasWillFail)
                {
                    image = null;
                }
                else { 
                    using (FileStream stream = File.Open(CameraTestImagePath, FileMode.Open, FileAccess.Read))
                    {
                        image = FileGetter.StreamToBitmap(stream);
                    }
                }

                Task.Run(() => {
                    imageReadyCallback?.Invoke(image);
                });
            }
            else
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ImageNotAvailable, ConditionLocations.PortalHALMockSetImageReadyCallback,
                    "Emulator camera image not set"));
            }
        }

        public event Action DebugImageUpdatedEvent;
        public BitmapSource DebugImage { get; private set; }
        /// <summary>
        /// Only a change from off to on emits the debug image, and it does so once; staying on or
        /// turning off emits nothing.
        /// </summary>
        public bool DebugImageOutEnabled
        {
            get => mDebugImageOutEnabled;
            set
            {
                if ((!mDebugImageOutEnabled) && value)
                    OutputMockCameraDebugImage();

                mDebugImageOutEnabled = value;
            }
        }

        private int mActiveCameraCount = 2;

        public int ActiveCameraCount
        {
            get => mActiveCameraCount;
            set
            {
                mActiveCameraCount = value;
                OnPropertyChanged("ActiveCameraCount");
            }
        }

        /// <summary>
        /// Loads CameraTestImagePath into DebugImage, or sets it to null while cameras fail, and
        /// raises DebugImageUpdatedEvent in either case.
        /// </summary>
        private void OutputMockCameraDebugImage()
        {
            if (CamerasWillFail)
            {
                DebugImage = null;
            }
            else
            {
                using (FileStream stream = File.OpenRead(CameraTestImagePath))
                {
                    DebugImage = FileGetter.StreamToBitmap(stream);
                }
            }

            DebugImageUpdatedEvent?.Invoke();
        }

        private bool mAndonRedLightIsActive;
        public bool AndonRedLightIsActive
        {
            get => mAndonRedLightIsActive;
            private set
            {
                mAndonRedLightIsActive = value;
                OnPropertyChanged("AndonRedLightIsActive");
            }
        }

        private bool mAndonOrangeLightIsActive;
        public bool AndonOrangeLightIsActive
        {
            get => mAndonOrangeLightIsActive;
            private set
            {
                mAndonOrangeLightIsActive = value;
                OnPropertyChanged("AndonOrangeLightIsActive");
            }
        }

        private bool mAndonGreenLightIsActive;
        public bool AndonGreenLightIsActive
        {
            get => mAndonGreenLightIsActive;
            private set
            {
                mAndonGreenLightIsActive = value;
                OnPropertyChanged("AndonGreenLightIsActive");
            }
        }

        public ICommand SendFrontBadgeScanCommand { get; }

        /// <summary>
        /// Enabled only while the badge text is non-empty.
        /// </summary>
        private bool SendFrontBadgeScanCommandCanExecute() => !string.IsNullOrEmpty(FrontDoorBadgeScannerText);
        /// <summary>
        /// Publishes UserScanRequestEvent with false, then the typed text as a
        /// UserScanReceivedEvent tagged UserScanSources.WebTool, then clears the text, which
        /// disables the command again.
        /// </summary>
        private void SendFrontBadgeScanCommandExecute()
        {
            var data = FrontDoorBadgeScannerText;
            Log.Write("Emulating front door badge scan: " + data);
            mDeviceInfo.EventManager.GetEvent<UserScanRequestEvent>().Publish(false);
            mDeviceInfo.EventManager.GetEvent<UserScanReceivedEvent>().Publish(
                new UserScanData(data, UserScanSources.WebTool));
            FrontDoorBadgeScannerText = string.Empty;
        }

        private string mFrontDoorBadgeScannerText= String.Empty;
        public string FrontDoorBadgeScannerText
        {
            get => mFrontDoorBadgeScannerText;
            set
            {
                mFrontDoorBadgeScannerText = value;
                OnPropertyChanged("FrontDoorBadgeScannerText");
            }
        }

        public string CameraTestImagePath
        {
            get => mCameraTestImagePath;
            set
            {
                mCameraTestImagePath = value;
                OnPropertyChanged("CameraTestImagePath");
            }
        }

        /// <summary>
        /// Resolves the stored camera image location through FileTypesLocator for
        /// FileTypes.ISSUESTATION3CAMERA; the default-path and save paths both depend on it.
        /// </summary>
        private string GetCameraDefaultImagePath()
        {
            return new FileTypesLocator(new WcfFileTransferRequest()
            {
                Type = FileTypes.ISSUESTATION3CAMERA
            }, null, false).FullPath;
        }

        /// <summary>
        /// Reverts to the default image. The path is set only if that file exists, and otherwise
        /// becomes null, which makes SetImageReadyCallback throw. The temporary-image flag is
        /// always cleared.
        /// </summary>
        private void SetCameraImagePathToDefaultIfExists()
        {
            mCameraTempImageLoaded = false;

            string filePath = GetCameraDefaultImagePath();

            if (File.Exists(filePath))
            {
                CameraTestImagePath = filePath;
            }
            else
            {
                CameraTestImagePath = null;
            }
        }

        public ICommand CameraSetTempImageCommand { get; }

        private bool CameraSetTempImageCommandCanExecute() => true;
        /// <summary>
        /// Lets the user pick a .jpg file; a cancelled dialog leaves the path and the flag
        /// unchanged. CanExecute is refreshed either way, so clear and save follow
        /// mCameraTempImageLoaded.
        /// </summary>
        private void CameraSetTempImageCommandExecute()
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Title = "Select temporary image for security camera set",
                FileName = string.Empty,
                RestoreDirectory = true,
                CheckFileExists = true,
                DefaultExt = ".jpg",
                Filter = "JPG Picture Files(*.jpg)|*.jpg"
            };

            if (dlg.ShowDialog() == true)
            {
                CameraTestImagePath = dlg.FileName;
                mCameraTempImageLoaded = true;
            }

            ThreadHelper.RefreshCommandCanExecute();

        }

        public ICommand CameraClearTempImageCommand { get; }

        private bool CameraClearTempImageCommandCanExecute() => mCameraTempImageLoaded;
        /// <summary>
        /// Drops the temporary image without touching the default file.
        /// </summary>
        private void CameraClearTempImageCommandExecute()
        {
            SetCameraImagePathToDefaultIfExists();
            ThreadHelper.RefreshCommandCanExecute();
        }

        public ICommand CameraSaveTempImageCommand { get; }

        private bool CameraSaveTempImageCommandCanExecute() => mCameraTempImageLoaded;
        /// <summary>
        /// Overwrites the default image file with the temporary one, then reloads the default path.
        /// That path now holds the copied image, and the temporary flag is cleared.
        /// </summary>
        private void CameraSaveTempImageCommandExecute()
        {
            File.Copy(CameraTestImagePath, GetCameraDefaultImagePath(), true);
            SetCameraImagePathToDefaultIfExists();
            ThreadHelper.RefreshCommandCanExecute();
        }


        private ObservableCollectionRange<TagEmulatorDataDisplay> mToolData;
        /// <summary>
        /// Replaced as a whole by LoadToolDataForDisplay; the WillScanPortal marks on its entries
        /// decide what ReadTags returns.
        /// </summary>
        public ObservableCollectionRange<TagEmulatorDataDisplay> ToolData
        {
            get => mToolData;
            private set
            {
                mToolData = value;
                OnPropertyChanged("ToolData");
            }
        }

        /// <summary>
        /// Reads the tools at this device's location from the database, keeps those with a tag, and
        /// wraps each one with the logged-in employee's id, or null when nobody is logged in.
        /// Absent tools sort first, since true precedes false in descending order, then by display
        /// name. Each reload builds new entries, so earlier marks are not carried over.
        /// </summary>
        private void LoadToolDataForDisplay()
        {
            List<ToolDisplay> toolDisplays;
            using (DbConnection conn = DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString))
            {
                conn.Open();
                var getter = new ToolDisplayGetter(conn, mDeviceInfo.UserDefinedFieldCache);
                toolDisplays = getter.FilterByLocationId(mDeviceInfo.DeviceLocation.Id);
            }

            ToolData = new ObservableCollectionRange<TagEmulatorDataDisplay>(toolDisplays
                .Where(t => t.ToolInfo.Tag != null)
                .Select(t => new TagEmulatorDataDisplay(t, mDeviceInfo.IsEmployeeLoggedIn ? mDeviceInfo.CurrentEmployee.Id : (int?)null, false))
                .OrderByDescending(c => c.IsAbsent)
                .ThenBy(c => c.DisplayName)
                .ToList());
        }

        public ICommand ClearWillScanAllToolsCommand { get; }
        /// <summary>
        /// Unmarks every tool, so the next ReadTags returns an empty set.
        /// </summary>
        private void ClearWillScanAllToolsCommandExecute()
        {
            foreach (var td in ToolData)
            {
                td.WillScanPortal = false;
            }
        }

        public ICommand SetWillScanAllIssuedToolsCommand { get; }
        /// <summary>
        /// Marks every absent tool for scanning and leaves present tools as they are.
        /// </summary>
        private void SetWillScanAllIssuedToolsCommandExecute()
        {
            foreach (var td in ToolData)
            {
                if (td.IsAbsent)
                {
                    td.WillScanPortal = true;
                }
            }
        }

        public ICommand SetWillScanAllEmployeeIssuedToolsCommand { get; }
        /// <summary>
        /// Marks the tools issued to the current employee, on top of any existing marks, unlike the
        /// automatic update on employee change. It reads CurrentEmployee.Id, so a current employee
        /// must be set.
        /// </summary>
        private void SetWillScanAllEmployeeIssuedToolsCommandExecute()
        {
            foreach (var td in ToolData)
            {
                if (td.mToolData.IsIssuedForEmployee(mDeviceInfo.CurrentEmployee.Id))
                {
                    td.WillScanPortal = true;
                }
            }
        }

        private bool mAutoSetScanEmployeeIssuedTools = false;
        /// <summary>
        /// When on, each employee update replaces all marks with that employee's issued tools.
        /// </summary>
        public bool AutoSetScanEmployeeIssuedTools
        {
            get => mAutoSetScanEmployeeIssuedTools;
            set
            {
                mAutoSetScanEmployeeIssuedTools = value;
                OnPropertyChanged("AutoSetScanEmployeeIssuedTools");
            }
        }

        private bool mRfidReaderWillFail;
        /// <summary>
        /// Makes every RFID reader method and SetAndonLightState throw; it is still false during
        /// construction, so the constructor's SetConfiguration call is unaffected.
        /// </summary>
        public bool RfidReaderWillFail
        {
            get => mRfidReaderWillFail;
            set
            {
                if (mRfidReaderWillFail != value)
                {
                    mRfidReaderWillFail = value;
                    OnPropertyChanged("RfidReaderWillFail");
                }
            }
        }

        private bool mCbiWillFail;
        /// <summary>
        /// Makes control-board commands block for their timeout and end with no reply, and makes
        /// keypad presses be ignored.
        /// </summary>
        public bool CbiWillFail
        {
            get => mCbiWillFail;
            set
            {
                if (mCbiWillFail != value)
                {
                    mCbiWillFail = value;
                    OnPropertyChanged("CbiWillFail");
                }
            }
        }

        private bool mCamerasWillFail;
        /// <summary>
        /// Makes camera image delivery and the debug image yield null instead of reading the image
        /// file.
        /// </summary>
        public bool CamerasWillFail
        {
            get => mCamerasWillFail;
            set
            {
                if (mCamerasWillFail != value)
                {
                    mCamerasWillFail = value;
                    OnPropertyChanged("CamerasWillFail");
                }
            }
        }

        #endregion
    }
}
