/*
 * Builds the IT maintenance menu by filling the inherited mMenuOptionsCollection with MainMenuItem
 * entries. Each entry pairs a localized label, a required security role, an action and a condition
 * location used when that action fails. Some entries are added only when the device's GuiType
 * reports the matching capability, so the menu depends on the IDeviceInfo passed in. Most actions
 * start an operating system tool through OperatingSystemProcessHelper, while others open further
 * overlay view models; the printer entry picks its editor through the public static
 * GetPrinterConfigVmForGuiType.
 */
using System;
using System.Diagnostics;
using System.IO;

using Common;
using ToolControlDevice.OverlayControls;
using ToolControlDevice.Printer;
using ToolControlDevice.SetupWizard;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using SecurityRoles = ToolControlSystem.Enums.Permissions;

namespace ToolControlDevice.ITNetworking
{
    /// <summary>The View Model for the ITControlsMenu.</summary>
    /// <remarks>Used for the MaintenanceMenu and 'SuperMenu'.</remarks>
    /// <see cref="IDeviceInfo">Used to determine the GUI type to display.</see>
    public class ITControlsMenuVM : OverlayControls.AbstractDeviceMenuVM
    {
        /// <summary>Initializes a new instance of the <see cref="ITControlsMenuVM" /> class.</summary>
        public ITControlsMenuVM(IDeviceInfo info)
            : base(info, GUIStrings.ITMenu)
        {
            //Windows Explorer
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.WindowsExplorer,
                SecurityRoles.SystemAdmin, () => { OperatingSystemProcessHelper.LaunchProcessInBringToTopMode(new ProcessStartInfo("explorer.exe"), ConditionLocations.___0485_CouldntLaunchWindowsExplorer); }
                , ConditionLocations.___0485_CouldntLaunchWindowsExplorer));

            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.TaskManager,
                SecurityRoles.SystemAdmin, () => { OperatingSystemProcessHelper.LaunchProcessInBringToTopMode(new ProcessStartInfo("taskmgr.exe"), ConditionLocations.___0486_CouldntLaunchTaskManager); }
                , ConditionLocations.___0486_CouldntLaunchTaskManager));

            // The first applications below here are not supported on the client.
            if (mDeviceInfo.GuiType.DoesGuiTypeSoftwareControlOS())
            {
                // Network setup and the hard drive cache check are offered only when the GUI
                // type's software controls the operating system.
                mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.NetworkSetup, SecurityRoles.SystemAdmin, () => { new NetworkSetupMenuVM(info).Launch(); }, ConditionLocations.___0332_CouldntOpenSubMenu));
                mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.HardDriveCacheSettings,
                    SecurityRoles.SystemAdmin, () => { HardDriveCacheDiagnostics.CheckAndRepairCache(info, showMessageForNoAction: true, suppressSimulatorRepair: false); }, ConditionLocations.___1546_DisplayHardDriveCacheSettingDiagnostics));
            }

            // The date and time entry comes from the shared factory, called here without the
            // permission-bypass flag that NetworkSetupMenuVM can pass.
            mMenuOptionsCollection.Add(OverlayControls.MainMenuItemFactory.CreateDateTimeItem());

            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.LanguageSelectPrompt, SecurityRoles.SystemAdmin,
                () => { new LanguageSelectVM(mDeviceInfo.SelectedLanguage, info).Launch(); }, ConditionLocations.___0332_CouldntOpenSubMenu));

            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.RegionalSettings, SecurityRoles.SystemAdmin,
                () => { new EmbeddedProcessVM(); }, ConditionLocations.___0332_CouldntOpenSubMenu));

            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.SystemProperties, SecurityRoles.SystemAdmin,
                () => { OperatingSystemProcessHelper.LaunchProcessInBringToTopMode(new ProcessStartInfo("sysdm.cpl"), ConditionLocations.___0488_CouldntLaunchSystemProperties); }, ConditionLocations.___0488_CouldntLaunchSystemProperties));

            //This causes LogServiceManager a failure on the client.
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.LogFileView,
                SecurityRoles.SystemTech, () => { ViewLogFile(); }, ConditionLocations.___0489_LogViewerError));

            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.CardReaderConfig, SecurityRoles.SystemAdmin,
                () => { LaunchCardReaderConfig(); }, ConditionLocations.___0490_CardReaderError));

            // Touchscreen calibration appears only on GUI types with that touchscreen, and needs
            // only the SystemTech role.
            if (mDeviceInfo.GuiType.Has_eGalaxTouchscreen())
            {
                mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.TouchScreenCalibrate,
                    SecurityRoles.SystemTech, () => { LaunchTouchScreenCalibration(); }, ConditionLocations.___0491_CouldNotLaunchCalibrationProcess));
            }

            // The printer entry needs both printer support and a device database;
            // LaunchPrinterConfig checks the same two conditions again before opening the editor.
            if (mDeviceInfo.GuiType.SupportsPrinterConfig() && mDeviceInfo.GuiType.HasDeviceDb())
            {
                mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.Printers, SecurityRoles.SystemAdmin, LaunchPrinterConfig, ConditionLocations.___0693_CouldNotLaunchPrinterConfig));
            }

            // GetIpConfigOutput itself is handed to ShowTestOutputVM rather than its result, so
            // producing the output is left to that view model; the wireless entry below follows
            // the same pattern.
            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.NetworkInfo,
                SecurityRoles.SystemAdmin,
                () => { new ShowTestOutputVM(mDeviceInfo, GUIStrings.NetworkInfo, NetworkHelper.GetIpConfigOutput, ConditionLocations.___1545_NetworkInfoFailure).Launch(); },
                ConditionLocations.___1433_CurruptedConfigFile));

            mMenuOptionsCollection.Add(new MainMenuItem(GUIStrings.WirelessInfo,
                SecurityRoles.SystemAdmin,
                () => { new ShowTestOutputVM(mDeviceInfo, GUIStrings.WirelessInfo, NetworkHelper.GetWirelessConfigOutput, ConditionLocations.___1544_WirelessInfoFailure).Launch(); },
                ConditionLocations.___1433_CurruptedConfigFile));
        }

        /// <summary>
        /// Asks for a log file and launches it; cancelling only writes a log line, and any
        /// exception from the dialog or the launch is logged and shown as an error overlay with the
        /// log viewer condition location.
        /// </summary>
        private void ViewLogFile()
        {
            try
            {
                // The file dialog must run on the UI thread, so the helper runs it there and
                // returns its string result to this thread.
                var path = ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread<string>(GetLogFileNameDialogMustBeOnUiThread);
                if (string.IsNullOrEmpty(path))
                    Log.Write("User canceled log file selection");
                else
                {
                    Log.Write("User selected log file " + path);
                    OperatingSystemProcessHelper.LaunchProcessInBringToTopMode(ConditionLocations.___0489_LogViewerError, path);
                }
            }
            catch (System.Exception ex)
            {
                Log.Write(ex);
                new ErrorMessageOverlayVM(new ConditionInfo(ConditionCodes.Error, ConditionLocations.___0489_LogViewerError, ex.Message), Info).Launch();
            }
        }

        /// <summary>
        /// Opens a single-selection dialog filtered to .log files, starting on the current log or,
        /// when there is none, in the logs directory with an empty file name. ShowDialog returns a
        /// nullable bool, so only an explicit true yields a file name; false or null returns null,
        /// which ViewLogFile treats as cancel.
        /// </summary>
        private string GetLogFileNameDialogMustBeOnUiThread()
        {
            var curLog = Log.GetCurrentLog();

            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                FileName = curLog == null ? "" : curLog.Name,
                DefaultExt = ".log",
                Filter = "Log files (.log)|*.log",
                InitialDirectory = curLog == null ? new FileTypesLocator(FileTypes.Logs).Directory : curLog.DirectoryName,
                Multiselect = false,
                RestoreDirectory = true,
            };
            // Show open file dialog box
            var result = openFileDialog.ShowDialog();

            // Process open file dialog box results
            return result == true
                ? openFileDialog.FileName
                : null
                ;
        }

        /// <summary>
        /// The fixed relative tool path is combined with the 32-bit Program Files folder, and the
        /// working directory is set to the tool's own folder.
        /// </summary>
        private void LaunchCardReaderConfig()
        {
            var fullPath = Path.Combine(GetProgFilesX86FolderPath(), @"RF IDeas\pcProx5\pcProxConfig.exe");
            var startInfo = new ProcessStartInfo(fullPath) {WorkingDirectory = Path.GetDirectoryName(fullPath)};
            OperatingSystemProcessHelper.LaunchProcessInBringToTopMode(startInfo, ConditionLocations.___0490_CardReaderError);
        }

        /// <summary>
        /// Same path scheme for the touchscreen calibration tool, which is started maximized with a
        /// window.
        /// </summary>
        private void LaunchTouchScreenCalibration()
        {
            var fullPath = Path.Combine(GetProgFilesX86FolderPath(), @"eGalaxTouch\xAuto4PtsCal.exe");
            var startInfo = new ProcessStartInfo(fullPath)
            {
                WorkingDirectory = Path.GetDirectoryName(fullPath),
                WindowStyle = ProcessWindowStyle.Maximized,
                //This just makes it what opens on the screen is always full view.
                CreateNoWindow = false,
            };
            OperatingSystemProcessHelper.LaunchProcessInBringToTopMode(startInfo, ConditionLocations.___0491_CouldNotLaunchCalibrationProcess);
        }

        /// <summary>
        /// Because of this re-check, calling this when the menu entry would not exist does nothing
        /// instead of reaching the switch in GetPrinterConfigVmForGuiType.
        /// </summary>
        private void LaunchPrinterConfig()
        {
            // All ITControl systems should have support for zebra printers.
            //  ALSO: Drawers are now integrated into printer support.
            if (mDeviceInfo.GuiType.SupportsPrinterConfig() && mDeviceInfo.GuiType.HasDeviceDb())
            {
                GetPrinterConfigVmForGuiType(mDeviceInfo.GuiType, mDeviceInfo).Launch();
            }
        }

        /// <summary>
        /// The six listed types share DevicePrintersEditorVM, CheckOutDevice throws
        /// NotSupportedException, and any other value throws NotImplementedException carrying the
        /// type name. For example, GuiTypes.Kiosk returns a new editor for deviceInfo.
        /// </summary>
        public static AbstractOverlayVM GetPrinterConfigVmForGuiType(GuiTypes guiType, IDeviceInfo deviceInfo)
        {
            switch (guiType)
            {
                case GuiTypes.CheckOutDevice:
                    throw new System.NotSupportedException(guiType.ToString());

                case GuiTypes.Kiosk:
                case GuiTypes.Portal:
                case GuiTypes.ToolControl:
                case GuiTypes.ToolboxBL:
                case GuiTypes.ToolboxSS:
                case GuiTypes.ToolBalancer20:
                    return new DevicePrintersEditorVM(deviceInfo); 

                default:
                    throw new System.NotImplementedException(guiType.ToString());
            }
        }

        /// <summary>
        /// A 64-bit process must ask for ProgramFilesX86 explicitly, while a 32-bit process on
        /// 64-bit Windows already gets the x86 folder for ProgramFiles, so both branches give the
        /// 32-bit program folder.
        /// </summary>
        private string GetProgFilesX86FolderPath()
        {
            return Environment.Is64BitProcess
                ? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                : Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }
    } //class
} //namespace
