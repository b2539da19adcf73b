/*
 * Joins a device's local database to a service in one of two modes. Backup mode clears the local
 * tables and restores them from a service download. Merge mode first writes every kit's contents
 * to CSV files and deactivates the exported tools. It then remaps local records to the joining
 * ids, syncs tools and sub locations with the service, clears the tables and downloads the merged
 * database, and syncs part numbers, drawers and inventory. Last, it re-imports the kit CSVs
 * through a silent importer whose display facade acts as the joining employee at the joining
 * location. The CSV files are the only hand-off between the export before the clear and the import
 * after the download, so the order of these steps must be kept.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Transactions;
using Common;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDatabase.UpdateManagers;
using ToolControlGUI;
using ToolControlGUI.Employees;
using ToolControlGUI.Printer;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.ErrorHandlers;
using ToolControlGUI.Tools;
using ToolControlGUI.Tools.Importer;
using ToolControlGUI.Tools.ParentChild;
using ToolControlGUI.UserDefinedFields;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.ServiceInterface
{
    public static class JoinServiceOperations
    {
        /// <summary>
        /// Restores the device from the service backup: clears the tables without merging, then
        /// downloads. Both status calls use the null-conditional operator, so a null callback is
        /// allowed.
        /// </summary>
        public static void SyncDatabaseWithServiceBackupMode(DbConnection dbConnection, WcfDeviceJoinServiceInfo joinServiceInfo,
            string deviceSerialNumber, IFileStreamService streamService, IDeviceInfo deviceInfo,
            Action<AbstractJoinServiceBGW.ReportProgressGroupingIds, string> statusCallback)
        {
            statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing,
                $"{GUIStrings.Restore}: {GUIStrings.Preparing}");
            // isMerging is false here, unlike the merge path, which passes true when it clears.
            ClearDatabaseForSync(dbConnection, joinServiceInfo, deviceSerialNumber, false, deviceInfo);


            // DO NOT DEACTIVATE TOOLS
            statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing,
                $"{GUIStrings.Restore}: {GUIStrings.Downloading}");
            // Unlike merge mode, no kit export or tool deactivation happens before the download.
            DownloadFromServiceBackup(dbConnection, streamService, deviceInfo, joinServiceInfo);
        }

        /// <summary>
        /// Runs the full merge join. The steps are split into several separate transactions, so a
        /// failure late in the sequence leaves the earlier steps committed. The CSV files written
        /// on disk are outside every transaction.
        /// </summary>
        public static void SyncDatabaseWithServiceMergeMode(DbConnection dbConnection, WcfDeviceJoinServiceInfo joinServiceInfo,
            string deviceSerialNumber, IDeviceService deviceService, IFileStreamService streamService,
            IDeviceInfo deviceInfo, bool deactivateBackup,
            Action<AbstractJoinServiceBGW.ReportProgressGroupingIds, string> statusCallback)
        {
            // A drawer location must be leaf-only. This check runs before any database or file
            // change, so a rejected device is left untouched.
            if (deviceInfo.DeviceLocation.LocationType.HasDrawers() && !deviceInfo.DeviceLocation.LocationType.IsLeafOnly())
            {
                throw new NotSupportedException("Assuming that location with drawers will not have sub locations in join service merge mode.");
            }
            


            // The employee overwrite and the kit export commit together. If the export throws,
            // Complete is never reached and disposing the scope rolls back the overwrite, but any
            // CSV files already written stay on disk.
            using (var transaction = new TransactionScope())
            {
                // The supplied connection is enlisted explicitly, so its commands take part in the
                // ambient scope.
                dbConnection.EnlistTransaction(Transaction.Current);
                new DevicePreServiceJoinPrepper().JoiningEmployeeOverwrite(dbConnection, joinServiceInfo.JoiningEmployeeId, deviceInfo.DeviceLocation.Id);
                // deactivatePostExport is true, so child tools and pocketless kits are marked
                // deactivated once their contents are in CSV form.
                ExportKitsToFile(dbConnection, joinServiceInfo.JoiningEmployeeId, deviceInfo, true);
            

                transaction.Complete();
            }

            // The remap runs in its own scope, so it commits or rolls back independently of the
            // export above.
            using (var transaction = new TransactionScope())
            {
                dbConnection.EnlistTransaction(Transaction.Current);
                RemapDatabaseForSync(dbConnection, deviceInfo, joinServiceInfo, deviceSerialNumber);

                transaction.Complete();
            }

            // From here on, the service-supplied joining serial number replaces the device's own
            // whenever one was given.
            if (joinServiceInfo.JoiningSerialNumber != null) deviceSerialNumber = joinServiceInfo.JoiningSerialNumber;

                //sync tools & locations to service before we do anything
            if (!deviceInfo.DeviceLocation.LocationType.HasDrawers())
            {
                // Non-drawer locations call JoinServiceMerge before the download. Drawer locations
                // make the same call later, after their per-drawer sync.
                Log.Write($"About to request JoinServiceMerge to update pre-existing tools/sub locations on service, deactivate tools = {deactivateBackup}");
                statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing,
                    $"{GUIStrings.Update}: {GUIStrings.Previous} {GUIStrings.Tools}");
                deviceService.JoinServiceMerge(deactivateBackup);
                var subLocationSyncer = new DeviceSubLocationSyncer();
                // A null result means there is nothing to send, and only a log line is written.
                var subLocSyncInfo = subLocationSyncer.GetSubLocationSyncInfo(dbConnection, joinServiceInfo.JoiningLocationId);
                if (subLocSyncInfo != null)
                {
                    Log.Write($"Sending {subLocSyncInfo.SubLocations.Count} active sublocations to service for sync");
                    statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing,
                        $"{GUIStrings.SubLocations}");

                    // The ids in the response drive the local remap below.
                    var serviceResp = deviceService.SyncSubLocations(subLocSyncInfo);

                    if (serviceResp.SubLocations.Any(r => r.TagConflict || r.CustomerIdConflict))
                        throw new NotImplementedException("tag/customer id conflict needs to be handled!");

                    Log.Write("Remapping sub locations after service sync");
                    // The sub location remap is committed on its own, before the tables are
                    // cleared.
                    using (var transaction = new TransactionScope())
                    {
                        dbConnection.EnlistTransaction(Transaction.Current);
                        subLocationSyncer.RemapSubLocations(dbConnection, serviceResp.SubLocations);
                        transaction.Complete();
                    }
                }
                else
                    Log.Write("No sub locations to sync");
            }

            statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing,
                $"{GUIStrings.Database}: {GUIStrings.Preparing}");
            // This instance is reused after the inventory sync for the post-join tool fixup.
            var preServiceJoinPrepper = new DevicePreServiceJoinPrepper();


            using (var transaction = new TransactionScope())
            {
                dbConnection.EnlistTransaction(Transaction.Current);
                // The clear and the download share one scope, so a failed download also rolls back
                // the clear.
                preServiceJoinPrepper.ClearTablesBeforeSync(dbConnection, joinServiceInfo.JoiningEmployeeId, deviceSerialNumber, joinServiceInfo.JoiningLocationId,
                    true, deviceInfo.UserDefinedFieldCache);


                //download database from service
                statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing, $"{GUIStrings.Database}: {GUIStrings.Downloading}");
                // The merge syncer is given the joining employee and location ids, not the
                // device's original ones.
                new DbSyncerMerge(joinServiceInfo.JoiningEmployeeId, joinServiceInfo.JoiningLocationId, deviceInfo).SyncWithService(streamService, dbConnection);

                transaction.Complete();
            }

            //sync part numbers from service
            statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing, $"{GUIStrings.PartNumbers}");
            // The part number sync gets the connection string rather than the open connection, and
            // it runs outside any transaction.
            new DevicePartNumberSyncer().SyncWithService(deviceService, deviceInfo.DbConnectionString, joinServiceInfo.JoiningLocationId, deviceInfo.UserDefinedFieldCache);



            //if drawer sync the root tools for each drawer
            if (deviceInfo.DeviceLocation.LocationType.HasDrawers())
            {
                var serviceMerger = new DeviceDrawerSyncer();
                // Calls the drawer syncer once for each value of lGenericsStep from 1 through 14.
                // The status text shows the current value.
                for (int lGenericsStep = 1; lGenericsStep <= 14; lGenericsStep++)
                {
                    statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing,
                        $"{GUIStrings.Pockets} ({GUIStrings.Drawer}: {lGenericsStep})");
                    serviceMerger.SyncWithService(deviceService, deviceInfo.DbConnectionString, joinServiceInfo.JoiningEmployeeId, joinServiceInfo.JoiningLocationId,
                        lGenericsStep, deviceInfo.UserDefinedFieldCache);
                }
                Log.Write($"About to abandon pre-existing tools on service, deactivate = {deactivateBackup}");
                statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing,
                    $"{GUIStrings.Update}: {GUIStrings.Previous} {GUIStrings.Tools}");
                deviceService.JoinServiceMerge(deactivateBackup);
            }


            statusCallback?.Invoke(AbstractJoinServiceBGW.ReportProgressGroupingIds.Synchronizing, $"{GUIStrings.Inventory}");
            var toolSyncer = new DeviceToolSyncer();
            // The inventory sync is passed the joining employee id and no location id.
            toolSyncer.SyncWithService(deviceService, deviceInfo.DbConnectionString, joinServiceInfo.JoiningEmployeeId, deviceInfo.UserDefinedFieldCache);

            preServiceJoinPrepper.DeviceToolFixupPostJoin(dbConnection, joinServiceInfo.JoiningLocationId);

            // The no-pockets file exists only if the export found pocketless kits with their
            // children.
            FileTypesLocator noPocketsFile = ServiceJoinFileOps.GetKitExportNoPocketsFileTypesLocator();
            if (File.Exists(noPocketsFile.FullPath))
            {
                Log.Write("Importing no pockets spreadsheet " + noPocketsFile.FileName);
                // No parent tool or home location is passed, so the file's rows are imported at
                // the joining location only. The file is deleted after a successful import; if the
                // import throws, the file stays.
                new ToolImporterSilent(joinServiceInfo.JoiningLocationId,
                        new JoinServiceDisplayManagerFacade(deviceInfo, joinServiceInfo.JoiningLocationId, joinServiceInfo.JoiningEmployeeId, deviceService, streamService),
                        null, null, null, noPocketsFile.FullPath)
                    .StartImportProcess();
                File.Delete(noPocketsFile.FullPath);
            }

            // Looks in the same directory for the per-pocket kit files that match the
            // kitDataDS*.csv pattern.
            if (Directory.Exists(noPocketsFile.Directory))
            {
                var pocketFiles = Directory.GetFiles(noPocketsFile.Directory, "kitDataDS*.csv");
                var pocketsGetter = new WcfPocketGetter(dbConnection);
                var toolGetter = new WcfToolGetter(dbConnection);
                foreach (var pocketFile in pocketFiles)
                {
                    string fileName = Path.GetFileNameWithoutExtension(pocketFile);
                    Log.Write("Importing pockets spreadsheet " + fileName);

                    // The drawer and number parsed from the file name locate a pocket in the
                    // freshly downloaded database. The tool now in that pocket becomes the parent
                    // for the import.
                    var infoFromFile = ServiceJoinFileOps.ExtractInfoFromKitExportPocketsFileName(fileName);
                    int drawer = infoFromFile.Drawer;
                    int drawerNum = infoFromFile.DrawerNum;
                    var pocket = pocketsGetter.GetByDrawerAndSNumber(drawer, drawerNum);
                    if (pocket != null)
                    {
                        var tool = toolGetter.GetByPocketId(pocket.ID);
                        // When a pocket is found but holds no tool, the file is logged and
                        // skipped.
                        if (tool == null)
                            Log.Write(Log.Type.Warning, $"No tool in pocket {pocket.ID} for drawer {drawer} snumber {drawerNum}, skipping kit import");
                        else
                        new ToolImporterSilent(joinServiceInfo.JoiningLocationId,
                                new JoinServiceDisplayManagerFacade(deviceInfo, joinServiceInfo.JoiningLocationId, joinServiceInfo.JoiningEmployeeId, deviceService, streamService),
                                tool.ID, null, tool.HomeLocationID, pocketFile)
                            .StartImportProcess();
                    }
                    else
                    {
                        // If no pocket matches the drawer and number, the file is logged and
                        // skipped.
                        Log.Write(Log.Type.Warning, $"No matching pocket for drawer {drawer} snumber {drawerNum}, skipping kit import");
                    }

                    // Every matched file is deleted, whether it was imported or skipped.
                    File.Delete(pocketFile);
                }
            }
        }
        
        /// <summary>
        /// Gives the silent importer an IDisplayManagerInfo that delegates most members to the
        /// device info. Event info, current location, current employee and the service and stream
        /// interfaces are replaced with join-specific values.
        /// </summary>
        private class JoinServiceDisplayManagerFacade : IDisplayManagerInfo
        {
            private readonly IDisplayManagerInfo mInfoBase;
            private readonly IAdminClientService mServiceInterface;
            private readonly IFileStreamService mStreamInterface;
            private readonly EventLogInfo mEventLogInfoOverride;
            private readonly WcfLocation mLocationOverride;
            private readonly WcfEmployee mCurrentEmployeeOverride;

            public JoinServiceDisplayManagerFacade(IDisplayManagerInfo infoBase, int deviceLocationIdOverride, int employeeIdOverride, IAdminClientService serviceInterface, IFileStreamService streamInterface)
            {
                mInfoBase = infoBase;

                mServiceInterface = serviceInterface;
                mStreamInterface = streamInterface;
                // Event log entries from the import are tagged with the joining location id.
                mEventLogInfoOverride = new EventLogInfo { DeviceLocationId = deviceLocationIdOverride, DeviceParentLocationId = 1 };
                // The location type is copied from the base's current location, and only the Id is
                // replaced with the override.
                mLocationOverride = new WcfLocation(mInfoBase.CurrentLocation.LocationType) { Id = deviceLocationIdOverride };
                // Only the Id is set on this employee, and no other employee fields are filled in.
                mCurrentEmployeeOverride = new WcfEmployee() { Id = employeeIdOverride };
            }

            public EventLogInfo EventInfo => mEventLogInfoOverride;
            /// <summary>
            /// The device service passed in by the merge path is exposed as the admin client
            /// service.
            /// </summary>
            public IAdminClientService ServiceInterface => mServiceInterface;
            public IFileStreamService StreamInterface => mStreamInterface;
            public WcfLocation CurrentLocation => mLocationOverride;
            public WcfEmployee CurrentEmployee => mCurrentEmployeeOverride;
            public Microsoft.Practices.Composite.Events.IEventAggregator EventManager => mInfoBase.EventManager;
            public IErrorHandlerFactory ErrorHandlerFactory => mInfoBase.ErrorHandlerFactory;
            public DbConnectionStringBuilder DbConnectionString => mInfoBase.DbConnectionString;
            public WcfServiceInfo ServiceInfo => mInfoBase.ServiceInfo;
            public Languages SelectedLanguage => mInfoBase.SelectedLanguage;
            public GuiTypes GuiType => mInfoBase.GuiType;
            public bool IsEmployeeLoggedIn => mInfoBase.IsEmployeeLoggedIn;
            public EmployeeIdCardVM CurrentEmployeeIdCardVM => mInfoBase.CurrentEmployeeIdCardVM;
            public bool CustomerApiEnabled => mInfoBase.CustomerApiEnabled;
            public List<PrinterConfig> Printers => mInfoBase.Printers;
            public CustomizationManager CustomizationOptions => mInfoBase.CustomizationOptions;
            public string SystemIdentifier => mInfoBase.SystemIdentifier;

            /// <summary>
            /// Always returns null, because no tool list view exists during a join.
            /// </summary>
            public AbstractToolDisplayListVM ToolListManager => null;

            public UserDefinedFieldCacheManager UserDefinedFieldCache => mInfoBase.UserDefinedFieldCache;

            public bool IsOverlayShowing(AbstractOverlayVM ignoredOverlay = null)
            {
                // Overlay checks go straight to the wrapped device info.
                return mInfoBase.IsOverlayShowing(ignoredOverlay);
            }
        }

        /// <summary>
        /// Calls three prepper steps in order. The employee overwrite and the sync prep use the
        /// device's current location id, and the remap then uses the joining location, tool, serial
        /// number and employee ids.
        /// </summary>
        public static void RemapDatabaseForSync(DbConnection dbConnection, IDeviceInfo deviceInfo, WcfDeviceJoinServiceInfo joinServiceInfo,
            string deviceSerialNumber)
        {
            var prepper = new DevicePreServiceJoinPrepper();
            prepper.JoiningEmployeeOverwrite(dbConnection, joinServiceInfo.JoiningEmployeeId, deviceInfo.DeviceLocation.Id);
            prepper.SyncPrep(dbConnection, joinServiceInfo.JoiningEmployeeId, deviceInfo.DeviceLocation.Id, deviceInfo.UserDefinedFieldCache);
            prepper.DeviceRemap(dbConnection, deviceSerialNumber, joinServiceInfo.JoiningLocationId, joinServiceInfo.JoiningToolId,
                joinServiceInfo.JoiningSerialNumber, joinServiceInfo.JoiningEmployeeId, deviceInfo.UserDefinedFieldCache);
        }

        /// <summary>
        /// Passes isMerging straight through to ClearTablesBeforeSync. Backup mode passes false and
        /// merge mode clears with true.
        /// </summary>
        public static void ClearDatabaseForSync(DbConnection dbConnection, WcfDeviceJoinServiceInfo joinServiceInfo,
            string deviceSerialNumber, bool isMerging, IDeviceInfo deviceInfo)
        {
            var preServiceJoinPrepper = new DevicePreServiceJoinPrepper();
            preServiceJoinPrepper.ClearTablesBeforeSync(dbConnection, joinServiceInfo.JoiningEmployeeId, deviceSerialNumber,
                joinServiceInfo.JoiningLocationId, isMerging, deviceInfo.UserDefinedFieldCache);
        }

        /// <summary>
        /// Uses the restore syncer, which takes the joining location id but no employee id.
        /// </summary>
        public static void DownloadFromServiceBackup(DbConnection dbConnection, IFileStreamService streamService, IDeviceInfo deviceInfo,
            WcfDeviceJoinServiceInfo joinServiceInfo)
        {
            new DbSyncerRestore(joinServiceInfo.JoiningLocationId, deviceInfo).SyncWithService(streamService, dbConnection);
        }

        /// <summary>
        /// Writes each kit's child tree to CSV, with one file per pocketed kit and one shared file
        /// for all pocketless top-level kits. When deactivatePostExport is set, it then deactivates
        /// the exported child tools and pocketless kits.
        /// </summary>
        public static void ExportKitsToFile(DbConnection dbConnection, int employeeId, IDeviceInfo deviceInfo, bool deactivatePostExport = false)
        {
            ToolDisplayCache cache = new ToolDisplayCache(dbConnection, deviceInfo.UserDefinedFieldCache);
            var allToolDisplays = new WcfToolDisplayGetter(dbConnection, deviceInfo.UserDefinedFieldCache, cache.StatusTypes.ToList()).GetAll();
            // Any kit with a pocket qualifies, even one that is itself a child of another tool.
            var kitDisplaysInPockets = allToolDisplays.Where(t => t.MasterTool.IssueBehavior == IssueBehavior.Kit && t.Tool.PocketID != null).ToList();
            // Only top-level kits qualify here, so pocketless kits nested inside another kit are
            // exported only as part of their parent's tree.
            var kitDisplaysWithoutPockets = allToolDisplays.Where(t => t.MasterTool.IssueBehavior == IssueBehavior.Kit && t.Tool.PocketID == null && t.Tool.ParentToolID == null).ToList();

            // Every tool with a parent goes into this list. It serves as the lookup for the
            // recursive walk and as the set to deactivate.
            var childTools = allToolDisplays.Where(c => c.Tool.ParentToolID != null).ToList();
            var kitChildrenGetter = new WcfToolsParentChildGetter(dbConnection);
            var locGenericGetter = new WcfLocationGenericGetter(dbConnection);
            var toolDisplayGetter = new ToolDisplayGetter(dbConnection, deviceInfo.UserDefinedFieldCache);
            // Depth-first walk that appends each child and, for a child kit, its own children
            // straight after it. For example, kit A holding kit B, which holds tool C, yields [B,
            // C]. First throws if a child row has no matching display in childTools.
            void AddKitChildrenToList(List<AbstractToolDisplay> childList, int parentId)
            {
                foreach (var child in kitChildrenGetter.FilterByParentId(parentId))
                {
                    var display = childTools.First(c => c.Tool.ID == child.Id);
                    // The location generic is looked up only when the child row has one, and null
                    // is passed otherwise.
                    childList.Add(new ChildDisplay(dbConnection, display.MasterTool, 
                        toolDisplayGetter.GetByPrimaryKey(display.Tool.ID), 
                        child.LocationGenericsId.HasValue ? locGenericGetter.GetByPrimaryKey(child.LocationGenericsId.Value) : null, 
                        0m, null, ChildConditions.Should, cache));

                    if (display.MasterTool.IssueBehavior == IssueBehavior.Kit)
                    {
                        AddKitChildrenToList(childList, display.Tool.ID);
                    }
                }
            }

            if (kitDisplaysInPockets.Count > 0)
            {
                Log.Write($"Exporting {kitDisplaysInPockets.Count} kits in pockets");
                foreach (WcfToolDisplay kitDisplay in kitDisplaysInPockets)
                {
                    var childSetDisplays = new List<AbstractToolDisplay>();
                    AddKitChildrenToList(childSetDisplays, kitDisplay.Tool.ID);
                    // A pocketed kit with no children produces no file.
                    if (childSetDisplays.Count > 0) //don't import kits for an employee that contains no tools
                    {
                        if (kitDisplay.Pocket.FoamFileSNumber == null)
                            Log.Write(Log.Type.Error, $"Parent kit in pocket has null s-number! toolID: {kitDisplay.Tool.ID} pocketID: {kitDisplay.Pocket.ID}");
                        // A missing s-number is logged and then thrown. This aborts the whole
                        // export, and in merge mode it also rolls back the first transaction.
                        int pocketSNumber = kitDisplay.Pocket.FoamFileSNumber ?? throw new ToolControlException(new ConditionInfo(ConditionCodes.SNotDefined, ConditionLocations.DevToolsParentChildServiceOps, $"No foam s-number for pocketID {kitDisplay.Pocket.ID}"));
                        // The file path is derived from the pocket's drawer and s-number, which
                        // the import step later parses back from the file name.
                        FileTypesLocator exportedFile = ServiceJoinFileOps.GetKitExportPocketsFileTypesLocator(kitDisplay.Pocket.Drawer, pocketSNumber);
                        if (!Directory.Exists(exportedFile.Directory))
                        {
                            Directory.CreateDirectory(exportedFile.Directory);
                        }

                        // The kit's own tool id is passed as the parent, and the kit itself is not
                        // in the row list.
                        ToolExporter.ExportToCsv(exportedFile.FullPath, childSetDisplays, kitDisplay.Tool.ID);
                    }
                }
            }
            else
            {
                Log.Write("No kits in pockets to export");
            }

            if (kitDisplaysWithoutPockets.Count > 0)
            {
                Log.Write($"Exporting {kitDisplaysWithoutPockets.Count} kits without pockets");
                FileTypesLocator exportedFile = ServiceJoinFileOps.GetKitExportNoPocketsFileTypesLocator();
                List<AbstractToolDisplay> allKitsWithoutPockets = new List<AbstractToolDisplay>();
                foreach (WcfToolDisplay kitDisplay in kitDisplaysWithoutPockets)
                {
                    // Each pocketless kit's row is followed by its children. For example, K1 with
                    // children a and b and K2 with child c give [K1, a, b, K2, c] in the one file.
                    allKitsWithoutPockets.Add(ToolDisplayFactory.CreateToolDisplay(kitDisplay, cache));
                    AddKitChildrenToList(allKitsWithoutPockets, kitDisplay.Tool.ID);
                }
                if (!Directory.Exists(exportedFile.Directory))
                {
                    Directory.CreateDirectory(exportedFile.Directory);
                }
                ToolExporter.ExportToCsv(exportedFile.FullPath, allKitsWithoutPockets);
            }
            else
            {
                Log.Write("No pocketless kits to export");
            }


            if (deactivatePostExport)
            {
                // Pocketed kits that are not children stay active. The import step finds them
                // again by pocket after the download.
                var differenceDisplays = childTools.Concat(kitDisplaysWithoutPockets).ToList();
                differenceDisplays.ForEach(c => c.Tool.Deactivated = true); //no need to clear pocket or work order id here because we are just going to throw the tool away
                // Each update carries the whole modified tool object along with its id.
                var toolUpdates = differenceDisplays.Select(c => new WcfToolUpdate() {Tool = c.Tool, ToolID = c.Tool.ID}).ToList();
                if (toolUpdates.Count > 0)
                {
                    ToolUpdater toolUpdater =
                        new ToolUpdater(toolUpdates, deviceInfo.UserDefinedFieldCache, fixLinking: false);
                    // The updates are logged against the given employee with the current UTC time.
                    toolUpdater.ManageUpdate(new LogInfo(dbConnection, employeeId, DateTime.UtcNow));
                }
            }
            else
            {
                Log.Write(Log.Type.Warning, "Not deleting tools after export, you must be testing something");
            }
        }
    }
}
