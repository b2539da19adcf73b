/*
 * Brings up the portal's hardware layer, real or simulated, and reports one initialization result
 * through a stored callback. Initialize shuts down any existing layer first, then builds the new
 * one and runs its initializer, either directly in test mode or through a progress overlay.
 * OnInitializeComplete stores the result and, on success, starts a 500 ms one-shot timer that
 * polls door switch states and is re-armed by each poll reply. It then runs a dual badge scanner
 * check whose failure can replace a successful result before the callback fires. Login and logout
 * are minimal, and SecureHardware and SetBatteryEjectMode throw NotSupportedException.
 */
using System;
using System.Linq;
using Common;
using Common.Timers;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Portal.UserControls;
using ToolControlDevice.Hardware.PortalControlBoard;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Diagnostics;
using ToolControlGUI.HardwareInterfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Portal
{
    public class PortalHardware : IMainHwInterface
    {
        /// <summary>
        /// When true, no simulator window or progress overlay is shown and the initializer is
        /// started directly; the mock layer is also built with the inverse of this flag.
        /// </summary>
        readonly bool mTestMode;

        /// <summary>
        /// Held from Initialize until OnInitializeComplete invokes and clears it, so each
        /// Initialize call produces one callback.
        /// </summary>
        Action<ConditionInfo> mInitCallback;

        /// <summary>
        /// Only created when simulating outside test mode; closed and cleared on the UI thread in
        /// DisposeHardwareLayer.
        /// </summary>
        HalSimulatorWindow mHardwareMockWindow;

        WcfDeviceParameters mDeviceParameters;

        /// <summary>
        /// Starts as UnknownError, and Initialize resets it to that, so anything read before
        /// initialization finishes sees a failure.
        /// </summary>
        public ConditionInfo InitializeResult { get; private set; } =
            new ConditionInfo(ConditionCodes.UnknownError, ConditionLocations.PortalHardware_Initialize, null);

        public PortalHardware(IDeviceInfo info, WcfDeviceParameters deviceParameters,
            bool simulateHardware = false, bool isTestMode = false)
        {
            Info = info;
            mTestMode = isTestMode;

            IsSimulator = simulateHardware;
            mDeviceParameters = deviceParameters;
        }

        /// <summary>
        /// Null until the first InitializeHardwareLayer; Initialize treats a non-null value as a
        /// re-initialization request.
        /// </summary>
        public IPortalHAL HardwareLayer { get; private set; }

        public string HwInfo => $"RFID Reader: {HardwareLayer?.TagReaderInterface?.Model}";


        public IDeviceInfo Info { get; private set; }


        public bool SupportsLogin { get; private set; }
        public bool SupportsLogout { get; private set; }

        /// <summary>
        /// Each invocation creates and launches a new menu view model bound to this instance.
        /// </summary>
        public Action TroubleshootingMenuProvider =>
            () => { new PortalTroubleshootingMenuVM(Info, this).Launch(); };

        public Action SystemChangesMenuProvider =>
            () => { new PortalSystemChangesMenuVM(Info, this).Launch(); };

        public bool IsSimulator { get; }


        #region IMainHwInterface

        bool mAutoPollControlBoardIsEnabled;
        /// <summary>
        /// Created only after a successful initialization and disposed and nulled during teardown.
        /// </summary>
        private OneShotTimer hardwarePollingTimer;

        public bool AutoPollControlBoardIsEnabled
        {
            get => mAutoPollControlBoardIsEnabled;
            // Only a false-to-true change starts the timer, so repeated true assignments never
            // double-start it. Setting false does not stop the timer, but the next elapsed handler
            // sends no command, so no reply re-arms it and polling stops until this is set true
            // again.
            set
            {
                if (!mAutoPollControlBoardIsEnabled && value)
                    hardwarePollingTimer?.Start();

                mAutoPollControlBoardIsEnabled = value;
            }
        }

        public void Initialize(Action<ConditionInfo> resultCallback)
        {
            mInitCallback = resultCallback;

            // Reset before any asynchronous work so a stale result from an earlier run is not
            // reported.
            InitializeResult = new ConditionInfo(ConditionCodes.UnknownError,
                ConditionLocations.PortalHardware_Initialize, null);

            if (HardwareLayer != null)
            {
                // re-initializing
                Log.Write("Disposing HardwareLayer to re-initialize");
                // Shutdown is asynchronous, so the new layer is built from its callback and never
                // overlaps the old one; the shutdown result is ignored.
                DisposeHardwareLayer(false, OnHardwareLayerDisposedPriorToInit);
            }
            else
            {
                InitializeHardwareLayer();
            }
        }

        private void DisposeHardwareLayer(bool removePower, Action<CommandResults> callback)
        {
            // The timer goes first so no further switch poll is scheduled against a layer that is
            // being shut down.
            if (hardwarePollingTimer != null)
            {
                hardwarePollingTimer.Dispose();
                hardwarePollingTimer = null;
            }
            if(mHardwareMockWindow != null)
                ThreadHelper.LaunchOnUIThreadWithDisplayHandler(ConditionLocations.TowerHardware_Dispose, Info, () =>
                {
                    mHardwareMockWindow.Dispose();
                    mHardwareMockWindow.Close();
                    mHardwareMockWindow = null;
                });
            
            HardwareLayer.Shutdown(callback);
        }


        void OnHardwareLayerDisposedPriorToInit(CommandResults result)
        {
            InitializeHardwareLayer();
        }

        void InitializeHardwareLayer()
        {
            if (IsSimulator)
            {
                HardwareLayer = new PortalHALMock(Info, !mTestMode);
                if (!mTestMode)
                {
                    ThreadHelper.LaunchOnUIThreadWithDisplayHandler(
                        ConditionLocations.PortalHardware_InitializeHardwareLayer, Info, () =>
                        {
                            mHardwareMockWindow = new HalSimulatorWindow((PortalHALMock)HardwareLayer, Info);
                            mHardwareMockWindow.Show();
                        });
                }
            }
            else
            {
                HardwareLayer = new HardwareAbstractionLayer();
            }

            // Real and mock layers both supply an initializer from the same device parameters, so
            // the rest of the flow is identical.
            var hal = HardwareLayer.GetInitializer(mDeviceParameters);
            if (mTestMode)
            {
                hal.Start(OnInitializeComplete);
            }
            else
            {
                // The overlay runs the initializer while showing progress with the device serial
                // number, and calls OnInitializeComplete when it finishes.
                new HardwareInitializerOverlayVM(hal, 
                        OnInitializeComplete, 
                        GUIStrings.Initializing,
                        Info.Device.SerialNumber,
                        Info)
                    .Launch();
            }
        }

        void OnInitializeComplete(ConditionInfo result)
        {
            InitializeResult = result;

            if (result.Condition == ConditionCodes.Success)
            {
                AutoPollControlBoardIsEnabled = true;
                // On the first run the setter above finds no timer to start, and after a
                // re-initialization the flag may already be true, so this explicit Start is what
                // begins polling.
                hardwarePollingTimer = new OneShotTimer(OnHardwarePollingTimerElapsed, 500);
                hardwarePollingTimer.Start();
            }
            
            // Reflects only the hardware initialization; a failed badge scanner check below does
            // not change it.
            SupportsLogin = (result.Condition == ConditionCodes.Success);

            if (HardwareLayer.BypassDualBadgeScannerCheck)
            {
                Log.Write(Log.Type.Warning, "HardwareLayer requests bypass of dual badge scanner check");
            }
            else
            {
                const int numTests = 1;
                // The check runs synchronously and finishes the monitor before returning, so its
                // Result is complete when read on the next lines.
                var testMonitor = new DiagnosticTestMonitor(numTests, GUIStrings.BadgeScanner,
                    ConditionLocations.TowerHardwareDualBadgeScannerCheck, false, false);
                CheckForBadgeReaderSetupRequired(Info, testMonitor);
                var resultBadgeScannerCheck = testMonitor.Result;
                resultBadgeScannerCheck.Details = testMonitor.DetailInfo;
                Log.Write(resultBadgeScannerCheck.DevInfo());

                // Only a successful initialization is overridden; a hardware failure is kept.
                // Example: initialization succeeds but one scanner is found, so the callback
                // receives BadgeScannerIdSingleFoundError.
                if (result.Condition == ConditionCodes.Success && resultBadgeScannerCheck.Condition != ConditionCodes.Success)
                {
                    // replace the initialize result we are going to return since it's not as important as bad scanner config
                    result = resultBadgeScannerCheck;
                    InitializeResult = result;
                }
            }
            mInitCallback?.Invoke(result);
            mInitCallback = null;
        }

        /// <summary>
        /// Check for expected badge reader setup - dependent on cabinet using dual scanners per door
        /// </summary>
        /// <param name="deviceInfo">Info for current device</param>
        /// <param name="testMonitor">Diagnostic monitor to provide updates to</param>
        public static void CheckForBadgeReaderSetupRequired(IDeviceInfo deviceInfo, DiagnosticTestMonitor testMonitor)
        {
            // Uses the first RFIDeas listener. Outcomes in order: none gives
            // BadgeScanner_Unavailable_BypassBadge, fewer than two scanners gives
            // BadgeScannerIdSingleFoundError, an unidentified secondary gives
            // BadgeScanner_Unconfigured, otherwise Success.
            var rfideasInterface = deviceInfo.ScanManager.ListenerList.FirstOrDefault(i => i is RFIDeasBadgeScanner) as RFIDeasBadgeScanner;

            if (rfideasInterface == null)
            {
                testMonitor.Finish(ConditionCodes.BadgeScanner_Unavailable_BypassBadge, GUIStrings.BadgeScanner + ": " + GUIStrings.NotAvailable, true);
                return;
            }
            testMonitor.UpdateDetails($@"{GUIStrings.Found}: {rfideasInterface.NumScannersAvailable}, {GUIStrings.Expected}: {2}");
            if (rfideasInterface.NumScannersAvailable < 2)
            {
                testMonitor.Finish(ConditionCodes.BadgeScannerIdSingleFoundError, null, true);
                return;
            }
            if (!rfideasInterface.SecondaryScannerIdentified)
            {
                // A secondary id of -1 is reported as unconfigured; any other id was configured
                // but not among the connected devices, whose ids are listed in the details.
                if (rfideasInterface.SecondaryScannerId == -1)
                {
                    testMonitor.UpdateDetails($"{GUIStrings.Door}/{GUIStrings.Computer}: {GUIStrings.Unconfigured}");
                    testMonitor.Finish(ConditionCodes.BadgeScanner_Unconfigured, null, true);
                    return;
                }
                else
                {
                    testMonitor.UpdateDetails($"{GUIStrings.Door}/{GUIStrings.Computer}: {GUIStrings.ItemNotFound}");
                    testMonitor.UpdateDetails($@"{GUIStrings.Expected} {rfideasInterface.SecondaryScannerId} {GUIStrings.NotFound}: {string.Join(",", rfideasInterface.ConnectedDeviceIds)}");
                    testMonitor.Finish(ConditionCodes.BadgeScanner_Unconfigured, null, true);
                    return;
                }
            }
            testMonitor.UpdateDetails($"{GUIStrings.Door}/{GUIStrings.Computer}: {GUIStrings.OK}");
            testMonitor.Finish(ConditionCodes.Success, null, true);
        }

        // stub this out for now since there is no login for BCR
        public void LogIn(Action<ConditionCodes> resultCallback)
        {
            // Reports Success only when the last initialization succeeded.
            resultCallback?.Invoke(SupportsLogin ? ConditionCodes.Success : ConditionCodes.S00dev_Hw_NotSupplied);
        }

        public void LogOut(bool useLowPowerMode, bool wasLoggedInWithErrorState, object hardwareMonitor,
            Action<CommandResults, object> resultCallback,
            bool suppressAlertWarning = false)
        {
            // Completes immediately with Success and uses none of the other arguments.
            resultCallback?.Invoke(CommandResults.Success, null);
        }

        public void SecureHardware(Action<ConditionCodes> resultCallback)
        {
            throw new NotSupportedException();
        }

        public void SetBatteryEjectMode(bool isEjectMode, Action<ConditionCodes> resultCallback)
        {
            throw new NotSupportedException();
        }

        public void Shutdown(bool removePower, bool emergencyShutdown, Action<CommandResults> callback)
        {
            // Runs the same teardown used before a re-initialization; emergencyShutdown is not
            // consulted.
            Dispose(removePower, callback);
        }

        void Dispose(bool removePower, Action<CommandResults> callback)
        {
            DisposeHardwareLayer(removePower, callback);
        }

        #endregion


        void OnHardwarePollingTimerElapsed()
        {
            // While disabled no command is sent, so OnPollResult is not called and the timer is
            // not restarted.
            if (AutoPollControlBoardIsEnabled)
                HardwareLayer.DoorControlInterface?.SendCommandToDevice(new GetSwitchStatesCommand(OnPollResult));
        }

        void OnPollResult(ConditionInfo obj)
        {
            // Re-arming on each reply spaces polls 500 ms after the previous response rather than
            // at a fixed rate; the null check skips the restart once teardown has cleared the
            // timer.
            hardwarePollingTimer?.Start();
        }
    }
}
