/*
 * Runs the drawer-height reconfiguration flow for a toolbox as a chain of overlays joined by
 * callbacks. Activation reads the current slot heights and opens the selector. A cancelled
 * selection ends the flow. A chosen layout is logged, the box is put into secure mode when the
 * hardware allows it, and a configurator runs for the 4- or 6-camera system taken from the serial
 * number. Success and failure each log an event and then reinitialise the hardware. The flow ends
 * by invoking the caller's callback with null. mSelectedDrawerConfig carries the chosen heights
 * between these steps.
 */
using System.Collections.Generic;
using Common;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlHardware.Communication.Commands;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using SystemModes = ToolControlHardware.Communication.Commands.SystemModes;

namespace ToolControlDevice.Hardware.Toolbox.Configuration
{
    public class ConfigurationManagerVM : AbstractOverlayVM
    {
        /// <summary>
        /// Joins two localized texts as "&lt;drawer heights text&gt;: &lt;please wait text&gt;".
        /// </summary>
        public string WaitMessage { get; } = $"{GUIStrings.DrawerHeights}: {GUIStrings.PleaseWait}";
        private readonly ToolboxHardware mBoxHardware;
        private readonly IDeviceInfo mInfo;
        /// <summary>
        /// Set only once the user confirms a layout, so it is non-null whenever
        /// StartConfigurationProcess or the completion log reads it.
        /// </summary>
        private IEnumerable<int> mSelectedDrawerConfig;
        private readonly System.Action<object> mCallback;

        public ConfigurationManagerVM(IDeviceInfo info, ToolboxHardware boxHardware, System.Action<object> callback) : base(info)
        {
            mInfo = info;
            mBoxHardware = boxHardware;
            mCallback = callback;
        }


        /// <summary>
        /// Static check callers can run before building this overlay. A missing toolbox, hardware
        /// layer or camera power controller yields Invalid_System_Mode; otherwise it yields
        /// No_Error, with the same location in both cases.
        /// </summary>
        public static ConditionInfo PreConditionCheck(ToolboxHardware boxHardware)
        {
            if (boxHardware?.HardwareLayer?.CameraPowerControllerInterface == null)
            {
                // Need the camera power controller to check if door is closed. For setting the drawer count
                return new ConditionInfo(ConditionCodes.Invalid_System_Mode, ConditionLocations.Save_User_Collection_3393);
            }

            return new ConditionInfo(ConditionCodes.No_Error, ConditionLocations.Save_User_Collection_3393);
        }

        public override void Activate()
        {
            ShowUserOptionSelect();
        }

        private void ShowUserOptionSelect()
        {
            List<int> currentSettings = null;
            // When the hardware layer or calibration set is null, "?.Count > 0" compares null with
            // 0 and is false, so currentSettings stays null. The selector then starts with the
            // standard total and no option chosen.
            if (mBoxHardware.HardwareLayer?.CameraCalibrationDataSet?.Count > 0) // later on camera info can be selectively replaced anyway
            {
                currentSettings = mBoxHardware.HardwareLayer.CameraCalibrationDataSet[0].GetDrawerConfigSlotHeights();
            }

            // The selector reports back through OnShowUserOptionSelectFinished with the chosen
            // heights, or with null when cancelled.
            new DrawerConfigurationSelectorVM(currentSettings, OnShowUserOptionSelectFinished, mBoxHardware.Info).Launch();
        }

        private void OnShowUserOptionSelectFinished(IEnumerable<int> drawerConfig)
        {
            // Null means the user cancelled, so nothing is logged and the box is not secured.
            if (drawerConfig == null)
            {
                OnFinished();
                return;
            }

            mSelectedDrawerConfig = drawerConfig;
            // The Started log records the chosen heights before any hardware change begins.
            mInfo.SaveEventLogToDatabase(ConfigurationLogBuilder.Started(mInfo.EventInfo, ConfigurationLogBuilder.GetDrawerHeightsDataString(mSelectedDrawerConfig)));
            SecureBox();
        }

        private void SecureBox()
        {
            if (mBoxHardware.HardwareLayer.SupportsSetSystemMode) // some hardware will not support secure mode
            {
                // The helper switches the system to Secure mode and calls OnToolboxSecured with
                // the resulting condition code.
                mBoxHardware.HardwareLayer.SetSystemModeManaged(new ToolBoxSecureHelper(mInfo, 
                    SystemModes.Secure, 
                    OnToolboxSecured));
                
            }
            else
            {
                Log.Write("Hardware layer does not support attempt to secure toolbox, starting process");
                StartConfigurationProcess();
            }
        }

        private void OnToolboxSecured(ConditionCodes result)
        {
            // Proceed regardless of the result
            StartConfigurationProcess();
        }

        private void StartConfigurationProcess()
        {
            // The camera count comes from decoding the device serial number, not from the hardware
            // layer.
            var deviceInfo = SerialNumberValidator.GetDeviceInfoFromSerialNumber(mInfo.Device.SerialNumber);
            int numCameras = deviceInfo.NumCameras;
            // Only 4 and 6 cameras have a matching CameraSystemConfigurations value; any other
            // count throws before an overlay is shown.
            switch (numCameras)
            {
                case 4:
                case 6:
                    IHardwareInitializer configurator;
                    // The simulator path uses a mock initializer, so the chosen heights never
                    // reach any hardware.
                    if (mBoxHardware.IsSimulator)
                    {
                        configurator = new HardwareInitializerMock(true, 10, statusBaseMessage: "Simulating hardware configuration.\nChanging underlying drawer configuration not currently supported.");
                    }
                    else
                    {
                        // The chosen heights are turned into cumulative drawer positions by
                        // ConfigurationSelectionData before the configurator gets them.
                        configurator = new Configurator(mBoxHardware.HardwareLayer, new ConfigurationSelectionData(numCameras == 4 ? CameraSystemConfigurations.FourCameraSystem : CameraSystemConfigurations.SixCameraSystem, mSelectedDrawerConfig));
                    }

                    // The overlay runs the configurator and hands its ConditionInfo to
                    // OnShowConfigurationProcessFinished.
                    new HardwareInitializerOverlayVM(configurator, OnShowConfigurationProcessFinished, GUIStrings.SystemConfiguration + ": " + GUIStrings.DrawerHeights, mInfo.Device.SerialNumber, Info).Launch();
                    break;
                default:
                    throw new System.NotSupportedException($"{numCameras} cameras not supported");
            }
        }

        private void OnShowConfigurationProcessFinished(ConditionInfo result)
        {
            // Only No_Error counts as success; any other condition logs a cancellation with the
            // result's developer info.
            if (result.Condition == ConditionCodes.No_Error)
            {
                mInfo.SaveEventLogToDatabase(ConfigurationLogBuilder.Completed(mInfo.EventInfo, ConfigurationLogBuilder.GetDrawerHeightsDataString(mSelectedDrawerConfig)));
                ReinitHardwareAndFinish();
            }
            else
            {
                mInfo.SaveEventLogToDatabase(ConfigurationLogBuilder.Canceled(mInfo.EventInfo, result.DevInfo()));
                // Reinitialisation waits until the user dismisses the error overlay, which then
                // calls ReinitHardwareAndFinish.
                new ErrorMessageOverlayVM(result, mInfo, ReinitHardwareAndFinish).Launch();
            }
        }

        private void ReinitHardwareAndFinish()
        {
            // Both success and failure pass through here, so the hardware is reinitialised after
            // every configurator run.
            mInfo.HardwareLayer.Reinitialize();
            OnFinished();
        }

        protected override void OnFinished()
        {
            // The caller's callback always gets null. It only signals that the flow has ended, not
            // whether it succeeded.
            mCallback?.Invoke(null);
            base.OnFinished();
        }
    }
}
