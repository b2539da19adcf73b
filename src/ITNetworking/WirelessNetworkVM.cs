/*
 * Lists the wireless network profiles stored in Windows. ReadProfiles exports them with netsh into
 * an OperationsData folder, reads each XML file back, converts it through JSON into a dynamic
 * ExpandoObject and keeps only those that have a WLANProfile.name. The list is read in the
 * constructor, again by RefreshCommand and after each delete. Deleting asks for confirmation, runs
 * netsh to remove the profile by name and re-reads; the exported files are removed before each
 * export and when the overlay finishes.
 */
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;

using Common;
using Newtonsoft.Json;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.ITNetworking
{
    public class WirelessNetworkVM : AbstractStandardDeviceOverlayVM
    {
        private const string FILE_FILTER = "*.xml";

        private readonly FileTypesLocator mLocator;

        public WirelessNetworkVM(IDisplayManagerInfo info)
            : base(GUIStrings.WirelessNetworkProfiles, info)
        {
            // Export, read and cleanup all use this one directory for the exported XML files.
            mLocator = new FileTypesLocator(FileTypes.OperationsData, doesNotReplicateUsingKeepouts: false);
            NewCommand = new AdvancedCommand(info.ErrorHandlerFactory, condition: ConditionLocations.___1118_CreateWirelessNetworkCommand)
            {
                ExecuteDelegate = o => LaunchNetworkAndSharingCenter(),
                CanExecuteDelegate = o => true,
            };

            RefreshCommand = new AdvancedCommand(info.ErrorHandlerFactory, condition: ConditionLocations.___1119_RefreshWirelessNetworkCommand)
            {
                ExecuteDelegate = o => ReadProfiles(),
                CanExecuteDelegate = o => true,
            };

            DeleteCommand = new AdvancedCommand(info.ErrorHandlerFactory, condition: ConditionLocations.___1120_DeleteWirelessNetworkCommand)
            {
                ExecuteDelegate = o => DeleteSelectedProfile(),
                CanExecuteDelegate = o => SelectedProfile != null,
            };

            ReadProfiles();
        }

        public ObservableCollectionRange<object> WirelessProfiles { get; } = new ObservableCollectionRange<object>();

        private object mSelectedProfile;

        public dynamic SelectedProfile
        {
            get => mSelectedProfile;

            set
            {
                mSelectedProfile = value;
                OnPropertyChanged(nameof(SelectedProfile));
                // Refreshing CanExecute lets DeleteCommand's enabled state follow the new
                // selection.
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        public ICommand NewCommand { get; }

        public ICommand RefreshCommand { get; }

        public ICommand DeleteCommand { get; }

        private void LaunchNetworkAndSharingCenter()
        {
            OperatingSystemProcessHelper.LaunchElevatedProcess(
                "control",
                @"/name Microsoft.NetworkAndSharingCenter",
                true,
                windowState: ProcessWindowStyle.Hidden //<- This window is an ugly UI.
                );
            // Closing the overlay here also runs the OnFinished override below, which deletes the
            // exported files.
            OnFinished();
        }

        private void ExportProfiles()
        {
            mLocator.CreateDirectoryIfDoesNotExist();

            // Old files are deleted first so that profiles no longer in Windows do not reappear
            // from an earlier export.
            DeleteProfileFiles();

            var dir = Path.GetFullPath(mLocator.Directory);

            // Profiles are exported without clear-text keys into this directory; OnFinished and
            // the next export delete the files again.
            var startInfo = OperatingSystemProcessHelper.CreateElevatedProcessStartInfo("netsh",
                $"wlan export profile folder=\"{dir}\"",
                windowState: ProcessWindowStyle.Hidden //<- This window is an ugly UI.
                );
            OperatingSystemProcessHelper.LaunchProcessInBringToTopMode(
                ConditionLocations.___1428_ExportUniteSettings, () => Process.Start(startInfo));
        }

        private void ReadProfiles()
        {
            ExportProfiles();
            // Replaces the whole list in one step; files that fail the name check are dropped, and
            // the list keeps the order Directory.GetFiles returns.
            WirelessProfiles.ClearAndAddRange(
                Directory.GetFiles(mLocator.Directory, FILE_FILTER) //Open each of these files
                    .Select(f => DeserializeProfileFromFile(f)) //convert the Xml to object.
                    .Where(p => IsValidProfile(p)) //Throw away those that cannot be converted.
                    .ToList() //Make a list from the 'filtered-set'.
                );
            //  Note that the profiles are not sorted.
        }

        /// <summary>
        /// SerializeXNode turns the XML into JSON text, which then becomes an ExpandoObject. For
        /// example, a root WLANProfile element with a name child is then read as WLANProfile.name.
        /// </summary>
        private dynamic DeserializeProfileFromFile(string path)
        {
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (var reader = XmlReaderSafe.GetReader(fileStream))
            {
                //wow, what a crazy deserialization.
                return JsonConvert.DeserializeObject<ExpandoObject>(JsonConvert.SerializeXNode(XDocument.Load(reader)));
            }
        }

        /// <summary>
        /// A profile counts as valid when the dynamic lookup of WLANProfile.name binds; a missing
        /// member raises RuntimeBinderException, which is logged and turned into false. Only that
        /// exception type is caught.
        /// </summary>
        private bool IsValidProfile(dynamic candidate)
        {
            try
            {
                _ = candidate.WLANProfile.name;
                return true;
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException x)
            {
                Log.Write(x);
                return false;
            }
        }

        private void DeleteSelectedProfile()
        {
            new DialogOverlayVM(GUIStrings.AreYouSureDeleteSelectedItem,
                Info,
                Info.ErrorHandlerFactory.Get<bool>((answer) =>
                {
                    if (answer)
                    {
                        // The cast to object makes the null-conditional chain bind statically.
                        // Quotes are stripped because the name is wrapped in quotes in the netsh
                        // argument, so Home "5G" becomes wlan delete profile "Home 5G".
                        string profileName = ((object)SelectedProfile.WLANProfile.name)?.ToString()?.Replace("\"", string.Empty);
                        var startInfo = OperatingSystemProcessHelper.CreateElevatedProcessStartInfo("netsh", string.Format("wlan delete profile \"{0}\"", profileName), windowState: ProcessWindowStyle.Hidden);
                        OperatingSystemProcessHelper.LaunchProcessInBringToTopMode(
                            ConditionLocations.StartTool, () => Process.Start(startInfo));
                        // Re-reads after deleting so the list reflects the profiles now in
                        // Windows.
                        ReadProfiles();
                    }
                }, ConditionLocations.StartTool)).Launch();
        }

        private void DeleteProfileFiles()
        {
            mLocator.DeleteFilesInDirectory(FILE_FILTER);
        }

        protected override void OnFinished()
        {
            // Removes exported profile files whenever the overlay closes.
            DeleteProfileFiles();
            base.OnFinished();
        }
    } //class
} //namespace
