/*
 * Drives the tool return kiosk hardware. Initialization picks a mock or real hardware layer, loads
 * per-device preferences into the device parameters, then runs the layer's initializer, either
 * directly in test mode or behind a modal overlay. The outcome is stored in InitializeResult, and
 * LogIn gates on it. Re-initializing first shuts down the existing layer and continues from that
 * shutdown's callback. Logout, securing and battery eject mode report success at once, while
 * shutdown unsubscribes from user error events and shuts the layer down.
 */
using System;
using System.Linq;
using Common;
using System.Windows;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.ToolKiosk.UserControls;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using Microsoft.Practices.Composite.Presentation.Events;


namespace ToolControlDevice.Hardware.ToolKiosk
{
    public class ToolReturnHardware : IMainHwInterface
    {
        /// <summary>
        /// Holds the caller's callback between Initialize and OnInitializeComplete; it is cleared
        /// after one invocation so a later completion reports to nobody.
        /// </summary>
        private Action<ConditionInfo> mInitCallback;
        private readonly bool mTestMode;
        /// <summary>
        /// Set only for a simulator outside test mode; being non-null tells DisposeHardwareLayer to
        /// close the window before shutting the layer down.
        /// </summary>
        private ToolReturnHalSimulatorWindow mHwSimulatorWindow;
        /// <summary>
        /// Handed to the initializer; its ToolReturnSetup is replaced from the preferences file on
        /// each initialization when a serial number is present.
        /// </summary>
        private WcfDeviceParameters mDeviceParameters;


        public IToolReturnHAL HardwareLayer { get; private set; }
        public string HwInfo => IsSimulator ? "Tool Return Emulator" : "Tool Return Hardware";

        public IDeviceInfo Info { get; private set; }

        /// <summary>
        /// Becomes whether the last initialization succeeded, and drops to false whenever a kiosk
        /// user error event arrives afterwards.
        /// </summary>
        public bool SupportsLogin { get; private set; } = true;  // this is updated based on initialize result
        /// <summary>
        /// Reset to NotInitialized at the start of every Initialize, so LogIn takes the error path
        /// until the new result arrives.
        /// </summary>
        public ConditionInfo InitializeResult { get; private set; } = new ConditionInfo(ConditionCodes.NotInitialized, ConditionLocations.ToolReturnInitialization);
        public bool SupportsLogout { get; } = true;

        public ToolReturnHardware(IDeviceInfo info, WcfDeviceParameters deviceParameters, bool simulateHardware = false, bool isTestMode = false)
        {
            Info = info;
            IsSimulator = simulateHardware;
            mTestMode = isTestMode;
            mDeviceParameters = deviceParameters;
        }

        public Action TroubleshootingMenuProvider => () => new ToolReturnTroubleshootingMenuVM(Info, this).Launch();
        public Action SystemChangesMenuProvider => () => new ToolReturnSystemChangesMenuVM(Info, this).Launch();
        public bool IsSimulator { get; }

        /// <summary>
        /// Asynchronous: resultCallback fires from OnInitializeComplete. An existing layer is shut
        /// down first, and initialization proceeds from its shutdown callback.
        /// </summary>
        public void Initialize(Action<ConditionInfo> resultCallback)
        {
            mInitCallback = resultCallback;
            InitializeResult = new ConditionInfo(ConditionCodes.NotInitialized, ConditionLocations.ToolReturnInitialization);
            if (HardwareLayer != null)
            {
                Log.Write("Disposing HardwareLayer to re-initialize");
                DisposeHardwareLayer(false, OnHardwareLayerDisposedPriorToInit);
            }
            else
            {
                InitializeHardwareLayer();
            }
        }

        /// <summary>
        /// Continues initialization whatever result the shutdown reported.
        /// </summary>
        private void OnHardwareLayerDisposedPriorToInit(CommandResults result)
        {
            InitializeHardwareLayer();
        }

        private void InitializeHardwareLayer()
        {
            LoadHardwareConfigurationFromFile();
            // The mock receives true only outside test mode. The simulator window is a WPF window,
            // so it is created and shown on the UI thread.
            if (IsSimulator)
            {
                HardwareLayer = new ToolReturnHALMock(Info, !mTestMode);
                if (!mTestMode)
                {
                    ThreadHelper.LaunchOnUIThreadWithDisplayHandler(ConditionLocations.WcfKioskGUI_ToolReturnHardwareInitializeSimulator, Info, () =>
                    {
                        mHwSimulatorWindow = new ToolReturnHalSimulatorWindow((ToolReturnHALMock)HardwareLayer, Info);
                        mHwSimulatorWindow.Show();
                    });
                }
            }
            else
            {
                HardwareLayer = new HwAbstractionLayer();
            }
            var initializer = HardwareLayer.GetInitializer(mDeviceParameters);

            // if we're in test mode, don't launch modal overlay.  Otherwise we would hang forever because there's no UI
            if (mTestMode)
            {
                initializer.Start(OnInitializeComplete);
            }
            else new HardwareInitializerOverlayVM(initializer, OnInitializeComplete, GUIStrings.Initializing, Info.Device.SerialNumber, Info).Launch();
        }

        /// <summary>
        /// Every exception is logged and swallowed, so initialization continues. After an
        /// exception, or with no serial number, ToolReturnSetup keeps whatever it held before.
        /// </summary>
        private void LoadHardwareConfigurationFromFile()
        {
            try
            {
                Log.Write("Loading Tool Return Preferences from file");
                ToolKioskPreferences loadedPreferences = null;
                if (mDeviceParameters?.SerialNumber != null)
                {
                    loadedPreferences = ToolKioskPreferences.LoadFromFile(mDeviceParameters.SerialNumber);
                    Log.Write(loadedPreferences.LogInfo());
                    var validationErrors = FxSetupInfo.Validate(loadedPreferences.FxConfig);
                    if (validationErrors.Count > 0)
                    {
                        Log.Write(Log.Type.Error, "Deserialized module items had validation error");
                        Log.Write(string.Join("\n", validationErrors.Select(ve => ve.LogInfo())));
                        // Only the invalid module items are dropped; the rest of FxConfig is still
                        // applied below.
                        loadedPreferences.FxConfig.ModuleItems = null;
                    }
                    mDeviceParameters.ToolReturnSetup = loadedPreferences?.FxConfig;
                }
                
            }
            catch (ToolControlException ex)
            {
                Log.Write(ex);
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }

            
        }

        private void OnInitializeComplete(ConditionInfo result)
        {
            InitializeResult = result;
            SupportsLogin = result.Condition == ConditionCodes.Success;
            // The handler runs on a background thread, and the subscription keeps a strong
            // reference. It is released only by the Unsubscribe in Dispose.
            Info.EventManager.GetEvent<Events.KioskUserErrorReportedEvent>().Subscribe(OnKioskUserErrorReported, ThreadOption.BackgroundThread, true);
            mInitCallback?.Invoke(result);
            mInitCallback = null;
        }

        /// <summary>
        /// Any reported kiosk user error blocks further logins until the next successful
        /// initialization.
        /// </summary>
        private void OnKioskUserErrorReported(object obj)
        {
            SupportsLogin = false;
        }

        private void DisposeHardwareLayer(bool removePower, Action<CommandResults> callback)
        {
            // Window teardown is queued to the UI thread, so Shutdown on the layer may start
            // before the window has closed.
            if (mHwSimulatorWindow != null)
            {
                ThreadHelper.LaunchOnUIThreadWithDisplayHandler(ConditionLocations.WcfKioskGUI_ToolReturnHardwareDisposeSimulator, Info, () =>
                {
                    mHwSimulatorWindow.Dispose();
                    mHwSimulatorWindow.Close();
                    mHwSimulatorWindow = null;
                });
            }

            HardwareLayer.Shutdown(callback);
        }

        /// <summary>
        /// Succeeds immediately only after a successful initialization; otherwise the stored
        /// failure and the callback are passed to the device's hardware layer error handling.
        /// </summary>
        public void LogIn(Action<ConditionCodes> resultCallback)
        {
            if (InitializeResult.Condition == ConditionCodes.Success)
            {
                resultCallback?.Invoke(ConditionCodes.Success);
            }
            else
            {
                Info.HardwareLayer.HandleInitializeError(InitializeResult, true, resultCallback);
            }
        }

        /// <summary>
        /// The tool return hardware needs no logout work, so success is reported straight away with
        /// no state object.
        /// </summary>
        public void LogOut(bool useLowPowerMode, bool wasLoggedInWithErrorState, object hardwareMonitor, Action<CommandResults, object> resultCallback, bool suppressAlertWarning = false)
        {
            resultCallback?.Invoke(CommandResults.Success, null);
        }

        public void SecureHardware(Action<ConditionCodes> resultCallback)
        {
            resultCallback?.Invoke(ConditionCodes.Success);
        }

        public void SetBatteryEjectMode(bool isEjectMode, Action<ConditionCodes> resultCallback)
        {
            resultCallback?.Invoke(ConditionCodes.Success);
        }

        /// <summary>
        /// Unsubscribes before shutting down the layer so that a late user error event no longer
        /// alters SupportsLogin.
        /// </summary>
        public void Shutdown(bool removePower, bool emergencyShutdown, Action<CommandResults> callback)
        {
            Dispose(removePower, callback);
        }

        private void Dispose(bool removePower, Action<CommandResults> callback)
        {
            Info.EventManager.GetEvent<Events.KioskUserErrorReportedEvent>().Unsubscribe(OnKioskUserErrorReported);
            DisposeHardwareLayer(removePower, callback);
        }
    }
}
