/*
 * Rewrites a device's local database so it can join a service as a remote device. SyncPrep moves
 * default tools, master tools, pockets and ROIs with ids of 100000 or more onto ids from each
 * getter's GetNextAvailableLocalId, remaps the device's tools, and assigns every issued tool to
 * one employee. JoiningEmployeeOverwrite inserts or updates a placeholder employee under the
 * joining id. ClearTablesBeforeSync empties configuration, profile, report and maintenance tables,
 * then either trims the data to this device (merge) or empties the inventory tables (restore).
 * LocationRemap moves one location to a new id and repoints its references; DeviceRemap uses it to
 * change a device's serial number, location and tool id, and DeviceToolFixupPostJoin resets the
 * device tool's home location. The class holds no fields, and its methods share only the
 * DbConnection passed in.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.UserDefinedFields;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.ServiceInterface
{
    /// <summary>
    /// Class holding all changes necessary to be made to a device prior to joining a service as a remote device. Changes are essentially localizing ids.
    /// </summary>
    public class DevicePreServiceJoinPrepper
    {
        /// <summary>
        /// Sync PartNumbers, MasterTools, Tools and Pockets local tables with a service if joining enterprise
        /// </summary>
        public void SyncPrep(DbConnection dbConnection, int employeeId, int deviceLocationId, IUserDefinedFieldCacheProvider udfCache)
        {
            // Default tools are read through this getter, and its GetNextAvailableLocalId supplies
            // the replacement id for each default tool handled in the first loop below.
            var defaultToolGetter = new WcfDefaultToolGetter(dbConnection);
            var partNumberSyncDb = new DevicePartNumberSyncDb(dbConnection, deviceLocationId, udfCache);

            // Holds the ids of every user-defined field that targets Toolbox. The same array goes
            // into each WcfMasterToolUpdate built in both loops, so it is computed once up front.
            var udfIdArray = udfCache.GetUserDefinedFieldCache(UserDefinedFieldTargets.Toolbox).Select(u => u.ID).ToArray();

            var masterToolGetter = new WcfMasterToolGetter(dbConnection, udfCache);

            // Rename partnumbers > 100000
            foreach (WcfDefaultTool defaultTool in defaultToolGetter.FilterByNonLocalIdsAssignedToTools())
            {
                // Each default tool's master is fetched through MasterIdDefault, so the new
                // default tool can point at the master's id, whether that id was already local or
                // is freshly assigned.
                WcfMasterTool masterTool = masterToolGetter.GetByPrimaryKey(defaultTool.MasterIdDefault);
                // The master id is replaced only in memory here. For example, a master at 100042
                // gets the next local id, and that value flows into both ServiceDefaultTool and
                // MasterToolUpdate before RemapDevicePartNumber writes anything. A master already
                // below 100000 keeps its id.
                if (masterTool.Id >= 100000)
                {
                    masterTool.Id = masterToolGetter.GetNextAvailableLocalId();
                }

                // Create WcfDevicePartNumberSyncInfo for each default tool.
                var partNumberSyncInfo = new WcfDevicePartNumberSyncInfo
                {
                    DeviceDefaultTool = defaultTool,
                    ServiceDefaultTool = new WcfDefaultTool(defaultToolGetter.GetNextAvailableLocalId(), defaultTool.PartNumber, defaultTool.Description, masterTool.Id, defaultTool.IssueBehavior),
                    MasterToolUpdate = new WcfMasterToolUpdate(masterTool, udfIdArray)
                    {
                        MasterMaintenances = Array.Empty<WcfMasterMaintenance>(),
                        Certifications = Array.Empty<int>(),
                        KitTemplate = masterTool.IssueBehavior == IssueBehavior.Kit ? Array.Empty<WcfMasterToolParentChild>() : null
                    }
                };
                // The sync info pairs the untouched DeviceDefaultTool (old ids) with
                // ServiceDefaultTool (new local id, same part number, description and issue
                // behavior), giving RemapDevicePartNumber both sides of the rename. Maintenances
                // and certifications are sent empty, and KitTemplate is an empty array only for
                // kit masters and null otherwise.
                partNumberSyncDb.RemapDevicePartNumber(partNumberSyncInfo);
            }

            // Rename mastertools > 100000
            foreach (WcfMasterTool wcfMasterTool in masterToolGetter.FilterByNonLocalIdsAssignedToTools())
            {
                // The old id is saved before it is overwritten, because RemapMasterTool needs it
                // to find the existing row while wcfMasterTool now carries the new local id.
                var originalMasterId = wcfMasterTool.Id;
                wcfMasterTool.Id = masterToolGetter.GetNextAvailableLocalId();

                // Create WcfMasterToolUpdate for each master tool.
                var masterToolSyncInfo = new WcfMasterToolUpdate(wcfMasterTool, udfIdArray)
                {
                    MasterMaintenances = Array.Empty<WcfMasterMaintenance>(),
                    Certifications = Array.Empty<int>(),
                    KitTemplate = wcfMasterTool.IssueBehavior == IssueBehavior.Kit ? Array.Empty<WcfMasterToolParentChild>() : null
                };
                // Unlike the first loop, this one renumbers every master returned by the filter
                // with no 100000 check. The update uses the same empty maintenances,
                // certifications and kit template rules.
                partNumberSyncDb.RemapMasterTool(originalMasterId, masterToolSyncInfo);
            }

            // remap the tools of this device
            var deviceToolSyncDb = new DeviceToolSyncDb(dbConnection, employeeId, udfCache);
            // GetDownShiftSyncInfoForDevice selects the tools of this device that need remapping.
            // Each goes to RemapTool with false as its second argument, whereas DeviceRemap passes
            // true.
            var problemTools =  deviceToolSyncDb.GetDownShiftSyncInfoForDevice();
            foreach (var problemTool in problemTools)
            {
                deviceToolSyncDb.RemapTool(problemTool, false);
            }

            // Change employee out of the device.
            using (DbCommand issuedToolCommand = DalFactory.GetDbCommand(@"Update IssuedTools SET
                EmployeeID = @newEmployeeId,
                LocationID = NULL,
                GenericID = NULL,
                WorkOrder = NULL", dbConnection))
            {
                // The UPDATE has no WHERE clause, so every IssuedTools row on the device is
                // assigned to employeeId and has its LocationID, GenericID and WorkOrder cleared.
                issuedToolCommand.Parameters.Add(DalFactory.GetDbParameter("@newEmployeeId", SqlDbType.Int, employeeId));
                issuedToolCommand.ExecuteNonQuery();
            }

            // These two getters are used only for GetNextAvailableLocalId and the ROI lookup; the
            // loop below reads pockets through a separate WcfPocketGetter instance.
            var pocketGetter = new WcfPocketGetter(dbConnection);
            var roiGetter = new WcfRoiGetter(dbConnection);

            // get all the pocket on this device (this should be unique to this device, not shared with other devices in the facility
            //  assuming the device has no drawers and is a service.  If we pull pockets from other devices, our location regex check
            //  will just skip them.
            foreach (WcfPocket wcfPocket in new WcfPocketGetter(dbConnection).FilterByDeviceLocation(deviceLocationId))
            {
                // LocalPocketID and LocalRoiID copy the ids before any change, so RemapPocket
                // receives both the old ids and the renumbered Pocket and Roi objects. Pocket is
                // the same wcfPocket instance the loop is iterating.
                var pocketSyncData = new WcfPocketSyncData
                {
                    LocalPocketID = wcfPocket.ID,
                    Pocket = wcfPocket,
                    LocalRoiID = wcfPocket.ROIID,
                    Roi = roiGetter.GetByPocketId(wcfPocket.ID)
                };

                // Pocket and ROI ids are checked separately. With pocket 100007 and ROI 100003,
                // the pocket takes the next local pocket id and the ROI the next local ROI id. A
                // pocket at 42 whose ROI is 100003 keeps its own id, but its ROIID still follows
                // the new ROI id.
                if (pocketSyncData.Pocket.ID >= 100000)
                {
                    pocketSyncData.Pocket.ID = pocketGetter.GetNextAvailableLocalId();
                }

                if (pocketSyncData.Roi.ID >= 100000)
                {
                    pocketSyncData.Roi.ID = roiGetter.GetNextAvailableLocalId();
                    // ROIID is rewritten only when the ROI itself gets a new id; otherwise the
                    // pocket keeps its existing reference.
                    pocketSyncData.Pocket.ROIID = pocketSyncData.Roi.ID;
                }

                // RemapPocket is called on the DeviceToolSyncDb created for the tool remapping
                // above, so it runs with the same employeeId and UDF cache.
                deviceToolSyncDb.RemapPocket(pocketSyncData);
            }
        }

        /// <summary>
        /// Processes the joining employee - effectively merges a service employee entry into a device system as a temp employee for later lookup
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="joiningEmployeeId"></param>
        /// <param name="deviceLocationId"></param>
        public void JoiningEmployeeOverwrite(DbConnection dbConnection, int joiningEmployeeId, int deviceLocationId)
        {
            // The placeholder sets only the id, the home location, and "Temporary" as both last
            // name and display name; no other fields are set on it.
            var employee = new WcfEmployee
            {
                Id = joiningEmployeeId,
                LastName = "Temporary",
                HomeLocationId = deviceLocationId,
                DisplayName = "Temporary"
            };

            // Created with logChanges: false, the same setting the LocationDb and ToolsDb
            // instances use elsewhere in this class.
            var employeeDb = new EmployeeDb(dbConnection, logChanges: false);
            var record = employeeDb.GetById(joiningEmployeeId);

            // Inserts the placeholder when no row has this id; otherwise the existing row is
            // updated from the same placeholder object.
            if (record == null)
            {
                employeeDb.Add(employee);
            }
            else
            {
                employeeDb.Update(employee);
            }
        }


        /// <summary>
        /// Clears unnecessary tables from soon-to-be remote device's original deployment.
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="joiningEmployeeId">The employee id to keep and preserve in the device</param>
        /// <param name="deviceSerialNumber">The serial number to keep as the device's</param>
        /// <param name="deviceLocationId">The associate location id for the device</param>
        /// <param name="merging">True if we are merging, false otherwise</param>
        /// <param name="udfCache">The userdefined field cache provider</param>
        public void ClearTablesBeforeSync(DbConnection dbConnection, int joiningEmployeeId, string deviceSerialNumber, int deviceLocationId, bool merging, IUserDefinedFieldCacheProvider udfCache)
        {
            // The deletes run link tables before the tables they join, for example the three
            // AuditTypes_ tables before AuditTypes, ProfilesGranting before Profiles, and
            // LocationDefaultCustomizations and EmployeeDefaultCustomizations before
            // Customizations. Keep that ordering when adding or moving a statement.
            using (DbCommand auditTypeToLocations = DalFactory.GetDbCommand("DELETE FROM AuditTypes_Locations", dbConnection))
            {
                auditTypeToLocations.ExecuteNonQuery();
            }

            using (DbCommand auditTypeToMaintenanceTypes = DalFactory.GetDbCommand("DELETE FROM AuditTypes_MaintenanceTypes", dbConnection))
            {
                auditTypeToMaintenanceTypes.ExecuteNonQuery();
            }

            using (DbCommand auditTypeToStatusTypes = DalFactory.GetDbCommand("DELETE FROM AuditTypes_StatusTypes", dbConnection))
            {
                auditTypeToStatusTypes.ExecuteNonQuery();
            }

            using (DbCommand auditTypes = DalFactory.GetDbCommand("DELETE FROM AuditTypes", dbConnection))
            {
                auditTypes.ExecuteNonQuery();
            }

            // Parent-child links for master tools and tools are cleared in both modes, before the
            // merge or restore branch touches the tool tables themselves.
            using (DbCommand masterToolParentChild = DalFactory.GetDbCommand("DELETE FROM MasterToolsParentChild", dbConnection))
            {
                masterToolParentChild.ExecuteNonQuery();
            }

            using (DbCommand toolParentChild = DalFactory.GetDbCommand("DELETE FROM ToolsParentChild", dbConnection))
            {
                toolParentChild.ExecuteNonQuery();
            }

            // PendingUpdates, EventLog and the employee, group and certification link tables are
            // emptied unconditionally, whatever the merging flag.
            using (DbCommand pendingUpdatesCommand = DalFactory.GetDbCommand("DELETE FROM PendingUpdates", dbConnection))
            {
                pendingUpdatesCommand.ExecuteNonQuery();
            }

            using (DbCommand eventlogUpdatesCommand = DalFactory.GetDbCommand("DELETE FROM EventLog", dbConnection))
            {
                eventlogUpdatesCommand.ExecuteNonQuery();
            }

            using (DbCommand employeeProfileUpdatesCommand = DalFactory.GetDbCommand("DELETE FROM Employees_Locations_Profiles", dbConnection))
            {
                employeeProfileUpdatesCommand.ExecuteNonQuery();
            }

            using (DbCommand groupProfileUpdatesCommand = DalFactory.GetDbCommand("DELETE FROM Groups_Locations_Profiles", dbConnection))
            {
                groupProfileUpdatesCommand.ExecuteNonQuery();
            }

            using (DbCommand employeeGroupUpdatesCommand = DalFactory.GetDbCommand("DELETE FROM Employees_Groups", dbConnection))
            {
                employeeGroupUpdatesCommand.ExecuteNonQuery();
            }

            using (DbCommand employeeCertificationsCommand = DalFactory.GetDbCommand("DELETE FROM EmployeeCertifications", dbConnection))
            {
                employeeCertificationsCommand.ExecuteNonQuery();
            }

            using (DbCommand locationsContactsCommand = DalFactory.GetDbCommand("DELETE FROM LocationsContacts", dbConnection))
            {
                locationsContactsCommand.ExecuteNonQuery();
            }

            using (DbCommand locationTemplateGenericsCommand = DalFactory.GetDbCommand("DELETE FROM LocationTemplates_Generics", dbConnection))
            {
                locationTemplateGenericsCommand.ExecuteNonQuery();
            }

            using (DbCommand masterToolCertificationCommand = DalFactory.GetDbCommand("DELETE FROM MasterTools_Certifications", dbConnection))
            {
                masterToolCertificationCommand.ExecuteNonQuery();
            }

            using (DbCommand profilesGrantingCommand = DalFactory.GetDbCommand("DELETE FROM ProfilesGranting", dbConnection))
            {
                profilesGrantingCommand.ExecuteNonQuery();
            }

            using (DbCommand profilesCommand = DalFactory.GetDbCommand("DELETE FROM Profiles", dbConnection))
            {
                profilesCommand.ExecuteNonQuery();
            }

            using (DbCommand badgesCommand = DalFactory.GetDbCommand("DELETE FROM Badges", dbConnection))
            {
                badgesCommand.ExecuteNonQuery();
            }

            // Maintenance rows are cleared from the most specific table down: ToolMaintenance,
            // then MasterMaintenance, then MaintenanceTypes.
            using (DbCommand toolMaintenanceCommand = DalFactory.GetDbCommand("DELETE FROM ToolMaintenance", dbConnection))
            {
                toolMaintenanceCommand.ExecuteNonQuery();
            }

            using (DbCommand masterMaintenanceCommand = DalFactory.GetDbCommand("DELETE FROM MasterMaintenance", dbConnection))
            {
                masterMaintenanceCommand.ExecuteNonQuery();
            }

            using (DbCommand maintenanceTypesCommand = DalFactory.GetDbCommand("DELETE FROM MaintenanceTypes", dbConnection))
            {
                maintenanceTypesCommand.ExecuteNonQuery();
            }

            // GenericId is nulled on every issued tool before LocationGenerics is emptied, so no
            // issued tool is left holding a generic id whose row is gone.
            using (DbCommand clearGenericIdsFromIssuedTools = DalFactory.GetDbCommand("UPDATE IssuedTools Set GenericId = NULL", dbConnection))
            {
                clearGenericIdsFromIssuedTools.ExecuteNonQuery();
            }

            using (DbCommand locationGenericsCommand = DalFactory.GetDbCommand("DELETE FROM LocationGenerics", dbConnection))
            {
                locationGenericsCommand.ExecuteNonQuery();
            }

            using (DbCommand notificationsCommand = DalFactory.GetDbCommand("DELETE FROM Notifications", dbConnection))
            {
                notificationsCommand.ExecuteNonQuery();
            }

            using (DbCommand scheduledReportCommand = DalFactory.GetDbCommand("DELETE FROM ScheduledReports", dbConnection))
            {
                scheduledReportCommand.ExecuteNonQuery();
            }

            using (DbCommand reportsCommand = DalFactory.GetDbCommand("DELETE FROM Reports", dbConnection))
            {
                reportsCommand.ExecuteNonQuery();
            }

            using (DbCommand groupCommand = DalFactory.GetDbCommand("DELETE FROM Groups", dbConnection))
            {
                groupCommand.ExecuteNonQuery();
            }

            using (DbCommand toolStatusCommand = DalFactory.GetDbCommand("DELETE FROM ToolStatus", dbConnection))
            {
                toolStatusCommand.ExecuteNonQuery();
            }

            using (DbCommand statusTypeCommand = DalFactory.GetDbCommand("DELETE FROM StatusTypes", dbConnection))
            {
                statusTypeCommand.ExecuteNonQuery();
            }

            using (DbCommand certificationcommand = DalFactory.GetDbCommand("DELETE FROM Certifications", dbConnection))
            {
                certificationcommand.ExecuteNonQuery();
            }
            using (DbCommand configsCommand = DalFactory.GetDbCommand("DELETE FROM Configs", dbConnection))
            {
                configsCommand.ExecuteNonQuery();
            }

            using (DbCommand employeeDefaultCustomizationCommand = DalFactory.GetDbCommand("DELETE FROM EmployeeDefaultCustomizations", dbConnection))
            {
                employeeDefaultCustomizationCommand.ExecuteNonQuery();
            }

            using (DbCommand locationDefaultCustomizationCommand = DalFactory.GetDbCommand("DELETE FROM LocationDefaultCustomizations", dbConnection))
            {
                locationDefaultCustomizationCommand.ExecuteNonQuery();
            }

            using (DbCommand customizationCommand = DalFactory.GetDbCommand("DELETE FROM Customizations", dbConnection))
            {
                customizationCommand.ExecuteNonQuery();
            }

            // The mode split sits between the shared deletes and the UDF, unit and verification
            // deletes below. Merge nulls MasterTools.IssueUnit, IssueVerify and ReturnVerify
            // before Units and Verifications are emptied, while restore deletes MasterTools
            // entirely.
            if (merging)
            {
                ClearTablesMerge(dbConnection, joiningEmployeeId, deviceSerialNumber, deviceLocationId);
            }
            else
            {
                ClearTablesRestore(dbConnection);
            }

            // Field definition rows are deleted first, then DropAllUserDefinedFields runs on the
            // connection. Only after both steps is the cache refreshed, so it reloads from the
            // emptied state.
            using (DbCommand deleteUDFCredentialsCommand = DalFactory.GetDbCommand(@"DELETE FROM UserDefinedFields", dbConnection))
            {
                deleteUDFCredentialsCommand.ExecuteNonQuery();
            }

            dbConnection.DropAllUserDefinedFields();

            // The null-conditional call means a null udfCache simply skips the refresh.
            udfCache?.RefreshCache(dbConnection);

            // Verifications and Units are deleted only after the merge branch has cleared the
            // MasterTools columns that name them.
            using (DbCommand verificationCommand = DalFactory.GetDbCommand("DELETE FROM Verifications", dbConnection))
            {
                verificationCommand.ExecuteNonQuery();
            }

            using (DbCommand unitsCommand = DalFactory.GetDbCommand("DELETE FROM Units", dbConnection))
            {
                unitsCommand.ExecuteNonQuery();
            }

            using (DbCommand locationTemplates = DalFactory.GetDbCommand("DELETE FROM LocationTemplates", dbConnection))
            {
                locationTemplates.ExecuteNonQuery();
            }

            // LocalFileServers, CustomText, FileTransferRequests and Shifts are cleared in both
            // modes, after the mode-specific branch.
            using (DbCommand localFileServers = DalFactory.GetDbCommand("DELETE FROM LocalFileServers", dbConnection))
            {
                localFileServers.ExecuteNonQuery();
            }

            using (DbCommand localFileServers = DalFactory.GetDbCommand("DELETE FROM CustomText", dbConnection))
            {
                localFileServers.ExecuteNonQuery();
            }

            using (DbCommand fileTransferRequests = DalFactory.GetDbCommand("DELETE FROM FileTransferRequests", dbConnection))
            {
                fileTransferRequests.ExecuteNonQuery();
            }

            using (DbCommand shifts = DalFactory.GetDbCommand("DELETE FROM Shifts", dbConnection))
            {
                shifts.ExecuteNonQuery();
            }
        }

     /// <summary>
     /// Clear table for merging
     /// </summary>
     /// <param name="dbConnection"></param>
     /// <param name="joiningEmployeeId"></param>
     /// <param name="deviceSerialNumber"></param>
     /// <param name="deviceLocationId"></param>
        private void ClearTablesMerge(DbConnection dbConnection, int joiningEmployeeId, string deviceSerialNumber, int deviceLocationId)
        {
            // Every employee except the joining one is removed; if joiningEmployeeId has no row,
            // the table ends up empty.
            using (var deleteEmployees = DalFactory.GetDbCommand("DELETE FROM Employees WHERE ID <> @joiningEmployeeId", dbConnection))
            {
                deleteEmployees.Parameters.Add(DalFactory.GetDbParameter("@joiningEmployeeId", SqlDbType.Int, joiningEmployeeId));
                deleteEmployees.ExecuteNonQuery();
            }

            // Keeps only closure rows whose ancestor and descendant both lie under
            // deviceLocationId. With rows 1→1, 1→5, 5→5, 5→6, 6→6 and deviceLocationId 5, the
            // subquery yields {5, 6}. The rows 1→1 and 1→5 are deleted because ancestor 1 is
            // outside that set, and the three rows inside the subtree stay.
            using (var deleteLocationhierachy = DalFactory.GetDbCommand(@"DELETE FROM LocationsClosure
                WHERE Descendant NOT IN(SELECT Descendant FROM LocationsClosure WHERE Ancestor = @deviceLocationId)
                OR Ancestor NOT IN(SELECT Descendant FROM LocationsCLosure WHERE Ancestor = @deviceLocationId)", dbConnection))
            {
                deleteLocationhierachy.Parameters.Add(DalFactory.GetDbParameter("@deviceLocationId", SqlDbType.Int, deviceLocationId));
                deleteLocationhierachy.ExecuteNonQuery();
            }

            // Only the Devices row whose SerialNumber equals deviceSerialNumber survives; the
            // parameter is typed NChar.
            using (DbCommand devices = DalFactory.GetDbCommand("DELETE FROM Devices WHERE SerialNumber <> @deviceSerialNumber", dbConnection))
            {
                devices.Parameters.Add(DalFactory.GetDbParameter("@deviceSerialNumber", SqlDbType.NChar, deviceSerialNumber));
                devices.ExecuteNonQuery();
            }

            // Tags with no ToolID are removed here, before any tools are deleted.
            using (DbCommand deleteNulllTagsCommand = DalFactory.GetDbCommand("DELETE FROM Tags WHERE ToolID IS NULL", dbConnection))
            {
                deleteNulllTagsCommand.ExecuteNonQuery();
            }

            // These three MasterTools columns are nulled on every row because
            // ClearTablesBeforeSync empties Units and Verifications after this method returns.
            using (DbCommand clearNonExpectedMasterToolIdentities = DalFactory.GetDbCommand("UPDATE MasterTools SET IssueUnit = NULL, ReturnVerify = NULL, IssueVerify = NULL", dbConnection))
            {
                clearNonExpectedMasterToolIdentities.ExecuteNonQuery();
            }

            // Default tools at id 100000 or more are deleted first, since each default tool
            // carries a MasterIdDefault that points at a master tool, and those masters are
            // deleted in the next statement.
            using (var defaultToolsCleanup = DalFactory.GetDbCommand($"DELETE FROM DefaultTools WHERE ID >= {100000}", dbConnection))
            {
                defaultToolsCleanup.ExecuteNonQuery();
            }

            using (var masterToolCleanup = DalFactory.GetDbCommand($"DELETE FROM MasterTools " +
                $" WHERE ID >= {100000}", dbConnection))
            {
                masterToolCleanup.ExecuteNonQuery();
            }

            // Deactivated tools are removed wherever they are, then any tool whose
            // DeviceLocationID differs from this device's location. A tool whose DeviceLocationID
            // is NULL does not satisfy the SQL <> comparison, so it is kept.
            using (DbCommand deleteClearedOutTools = DalFactory.GetDbCommand(@"DELETE FROM Tools WHERE Deactivated = 1", dbConnection))
            {
                deleteClearedOutTools.ExecuteNonQuery();
            }

            using (DbCommand tools = DalFactory.GetDbCommand(@"DELETE FROM Tools WHERE DeviceLocationID <> @deviceLocationId", dbConnection))
            {
                tools.Parameters.Add(DalFactory.GetDbParameter("@deviceLocationId", SqlDbType.Int, deviceLocationId));
                tools.ExecuteNonQuery();
            }

            // Deletes locations that have no Depth = 0 closure row, meaning those outside the
            // subtree trimmed above. This relies on the closure trim having run first and on each
            // kept location having its own Depth 0 row.
            using (DbCommand locations = DalFactory.GetDbCommand("DELETE FROM Locations WHERE ID NOT IN (SELECT Ancestor FROM LocationsClosure WHERE Depth = 0)", dbConnection))
            {
                locations.ExecuteNonQuery();
            }

            // After serving as the keep-list for Locations, the closure table is emptied
            // completely.
            using (DbCommand locationClosureCommand = DalFactory.GetDbCommand("DELETE FROM LocationsClosure", dbConnection))
            {
                locationClosureCommand.ExecuteNonQuery();
            }

            // Deactivated locations are deleted even when they lie inside the device's subtree.
            using (DbCommand deleteClearedOutLocations = DalFactory.GetDbCommand("DELETE FROM Locations Where Deactivated = 1", dbConnection))
            {
                deleteClearedOutLocations.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Clear tables purely for restore-only toolbox application
        /// </summary>
        /// <param name="dbConnection"></param>
        private void ClearTablesRestore(DbConnection dbConnection)
        {
            // Restore empties the inventory tables outright, dependent tables first. Issued tools
            // and tags go before tools, pocket signatures and pockets before ROIs, default tools
            // before master tools, and the closure table and batteries before Locations.
            using (DbCommand issuedTools = DalFactory.GetDbCommand("DELETE FROM IssuedTools", dbConnection))
            {
                issuedTools.ExecuteNonQuery();
            }

            using (DbCommand tags = DalFactory.GetDbCommand("DELETE FROM Tags", dbConnection))
            {
                tags.ExecuteNonQuery();
            }

            using (DbCommand devices = DalFactory.GetDbCommand("DELETE FROM Devices", dbConnection))
            {
                devices.ExecuteNonQuery();
            }

            using (DbCommand toolParentChild = DalFactory.GetDbCommand("DELETE FROM ToolsParentChild", dbConnection))
            {
                toolParentChild.ExecuteNonQuery();
            }

            using (DbCommand tools = DalFactory.GetDbCommand("DELETE FROM Tools", dbConnection))
            {
                tools.ExecuteNonQuery();
            }

            using (DbCommand pallets = DalFactory.GetDbCommand("DELETE FROM Pallets", dbConnection))
            {
                pallets.ExecuteNonQuery();
            }

            using (DbCommand pocketSignatures = DalFactory.GetDbCommand("DELETE FROM PocketSignatures", dbConnection))
            {
                pocketSignatures.ExecuteNonQuery();
            }

            using (DbCommand pockets = DalFactory.GetDbCommand("DELETE FROM Pockets", dbConnection))
            {
                pockets.ExecuteNonQuery();
            }

            using (DbCommand commandRoi = DalFactory.GetDbCommand("DELETE FROM ROIs", dbConnection))
            {
                commandRoi.ExecuteNonQuery();
            }

            using (DbCommand defaultTools = DalFactory.GetDbCommand("DELETE FROM DefaultTools", dbConnection))
            {
                defaultTools.ExecuteNonQuery();
            }

            using (DbCommand masterTools = DalFactory.GetDbCommand("DELETE FROM MasterTools", dbConnection))
            {
                masterTools.ExecuteNonQuery();
            }

            // Unlike merge, no employee is kept, including the joining one.
            using (DbCommand employees = DalFactory.GetDbCommand("DELETE FROM Employees", dbConnection))
            {
                employees.ExecuteNonQuery();
            }

            using (DbCommand locationClosureCommand = DalFactory.GetDbCommand("DELETE FROM LocationsClosure", dbConnection))
            {
                locationClosureCommand.ExecuteNonQuery();
            }

            using (DbCommand batteries = DalFactory.GetDbCommand("DELETE FROM Batteries", dbConnection))
            {
                batteries.ExecuteNonQuery();
            }

            using (DbCommand locations = DalFactory.GetDbCommand("DELETE FROM Locations", dbConnection))
            {
                locations.ExecuteNonQuery();
            }

            using (DbCommand drawerData = DalFactory.GetDbCommand("DELETE FROM DrawerData", dbConnection))
            {
                drawerData.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Logic for remapping location id - this is done when an entity is moved to a new location, where the
        /// id of that location is changed to something else. We don't have any system to 'retain' or 're-add' locationids
        /// to a system, since if someone is explictly moving the location of a system there is a penalty of re-mapping all
        /// children ids.
        /// This framework is a sole source for updating all locationId references to a system when a location is moved.
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="oldLocationId"></param>
        /// <param name="newLocationId"></param>
        public void LocationRemap(DbConnection dbConnection, int oldLocationId, int newLocationId)
        {
            // This is logged before the equality check, so a request with identical ids still
            // writes both log lines.
            Common.Log.Write($"Remapping location from {oldLocationId} to {newLocationId}");

            var locationDb = new LocationDb(dbConnection, logChanges: false);
            var locationGetter = new WcfLocationGetter(dbConnection);

            if (oldLocationId == newLocationId)
            {
                Common.Log.Write($"Ignoring remap request with identical old and new location ids of {oldLocationId}");
                return;
            }

            WcfLocation oldLocation = locationGetter.GetByPrimaryKey(oldLocationId);

            // A missing old location, or a new id that is already taken, stops the remap with a
            // plain Exception before anything is written. DeviceRemap moves any occupant of the
            // target id out of the way first, to avoid the second case.
            if (oldLocation is null)
            {
                Common.Log.Write(Common.Log.Type.Error, $"Requested remap oldLocationId {oldLocationId} did not exist");
                throw new Exception();
            }

            if (locationGetter.GetByPrimaryKey(newLocationId) is not null)
            {
                Common.Log.Write("Requested new location id already exists, must remap it prior to completing remap");
                throw new Exception();
            }

            // Clear the customer id of the old location before adding it under the new id
            using (DbCommand removeDeviceReferenceToOldLocation = DalFactory.GetDbCommand("Update Locations SET CustomerID = NULL WHERE ID = @oldLocationId", dbConnection))
            {
                // oldLocation was read before this update, so the in-memory object still carries
                // the earlier CustomerID when it is added under newLocationId.
                removeDeviceReferenceToOldLocation.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", SqlDbType.Int, oldLocationId));
                removeDeviceReferenceToOldLocation.ExecuteNonQuery();
            }

            // Add new location
            oldLocation.Id = newLocationId;
            // The new row is added before any references move, and the old row is deleted last, so
            // every rewritten LocationID names an existing location throughout. For example,
            // remapping 12 to 40 adds 40 from location 12's data, moves references from 12 to 40,
            // rewrites the subtree, then deletes 12.
            locationDb.Add(oldLocation);

            var deviceDb = new DeviceDb(dbConnection);
            var deviceGetter = new WcfDeviceGetter(dbConnection);
            // Handle movement of device - retain sn and name, change location id.
            // Device also has a 1 to 1 mapping to the tool, so the tool is move alongside the device.
            var device = deviceGetter.GetByInventoryLocationId(oldLocationId);
            // Only a device whose inventory location is the moved location is touched here; its
            // tools' DeviceLocationID, its pockets and its pallets move with it. Tools'
            // HomeLocationID and the other tables are updated below whether or not such a device
            // exists.
            if (device is not null)
            {
                device.InventoryLocationId = newLocationId;
                deviceDb.Update(device);

                using (DbCommand toolLocationCommand = DalFactory.GetDbCommand(@"Update Tools SET DeviceLocationID = @newLocationId WHERE DeviceLocationID = @oldLocationId", dbConnection))
                {
                    toolLocationCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", SqlDbType.Int, newLocationId));
                    toolLocationCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", SqlDbType.Int, oldLocationId));
                    toolLocationCommand.ExecuteNonQuery();
                }

                using (DbCommand pocketCommand = DalFactory.GetDbCommand(@"Update Pockets SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
                {
                    pocketCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", SqlDbType.Int, newLocationId));
                    pocketCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", SqlDbType.Int, oldLocationId));
                    pocketCommand.ExecuteNonQuery();
                }

                using (DbCommand palletCommand = DalFactory.GetDbCommand(@"Update Pallets SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
                {
                    palletCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", SqlDbType.Int, newLocationId));
                    palletCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", SqlDbType.Int, oldLocationId));
                    palletCommand.ExecuteNonQuery();
                }
            }

            // Update config
            var configDb = new ConfigDb(dbConnection);
            // Configs are looked up with the location id as primary key, so the row is deleted and
            // re-added with the new LocationId rather than updated in place.
            var config = new WcfConfigGetter(dbConnection).GetByPrimaryKey(oldLocationId);
            if (config is not null)
            {
                configDb.Delete(oldLocationId);
                config.LocationId = newLocationId;
                configDb.Add(config);
            }

            // Each remaining update repoints one column from oldLocationId to newLocationId; a
            // table with no matching rows is left unchanged.
            using (DbCommand issuedLocationCommand = DalFactory.GetDbCommand(@"Update IssuedTools SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
            {
                issuedLocationCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", SqlDbType.Int, newLocationId));
                issuedLocationCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", SqlDbType.Int, oldLocationId));
                issuedLocationCommand.ExecuteNonQuery();
            }

            using (DbCommand toolLocationCommand = DalFactory.GetDbCommand(@"Update Tools SET HomeLocationID = @newLocationId WHERE HomeLocationID = @oldLocationId", dbConnection))
            {
                toolLocationCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", SqlDbType.Int, newLocationId));
                toolLocationCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", SqlDbType.Int, oldLocationId));
                toolLocationCommand.ExecuteNonQuery();
            }

            using (DbCommand employeeLocationCommand = DalFactory.GetDbCommand(@"Update Employees SET HomeLocationID = @newLocationId WHERE HomeLocationID = @oldLocationId", dbConnection))
            {
                employeeLocationCommand.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", SqlDbType.Int, newLocationId));
                employeeLocationCommand.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", SqlDbType.Int, oldLocationId));
                employeeLocationCommand.ExecuteNonQuery();
            }

            using (DbCommand locationsContacts = DalFactory.GetDbCommand(@"Update LocationsContacts SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
            {
                locationsContacts.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", SqlDbType.Int, newLocationId));
                locationsContacts.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", SqlDbType.Int, oldLocationId));
                locationsContacts.ExecuteNonQuery();
            }

            using (DbCommand batteries = DalFactory.GetDbCommand(@"Update Batteries SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
            {
                batteries.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", SqlDbType.Int, newLocationId));
                batteries.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", SqlDbType.Int, oldLocationId));
                batteries.ExecuteNonQuery();
            }

            using (DbCommand pendingUpdates = DalFactory.GetDbCommand(@"Update PendingUpdates SET LocationID = @newLocationId WHERE LocationID = @oldLocationId", dbConnection))
            {
                pendingUpdates.Parameters.Add(DalFactory.GetDbParameter("@newLocationId", SqlDbType.Int, newLocationId));
                pendingUpdates.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", SqlDbType.Int, oldLocationId));
                pendingUpdates.ExecuteNonQuery();
            }

            // Delete these MANY to MANY, since its easier to just delete this table and reextend it
            using (DbCommand employeeProfileUpdatesCommand = DalFactory.GetDbCommand("DELETE FROM Employees_Locations_Profiles", dbConnection))
            {
                // These tables are emptied completely rather than rewritten, which drops their
                // rows for every location, not only the moved one; EventLog is cleared the same
                // way.
                employeeProfileUpdatesCommand.ExecuteNonQuery();
            }

            using (DbCommand groupProfileUpdatesCommand = DalFactory.GetDbCommand("DELETE FROM Groups_Locations_Profiles", dbConnection))
            {
                groupProfileUpdatesCommand.ExecuteNonQuery();
            }

            using (DbCommand auditTypeToLocations = DalFactory.GetDbCommand("DELETE FROM AuditTypes_Locations", dbConnection))
            {
                auditTypeToLocations.ExecuteNonQuery();
            }

            using (DbCommand locationDefaultCustomizationCommand = DalFactory.GetDbCommand("DELETE FROM LocationDefaultCustomizations", dbConnection))
            {
                locationDefaultCustomizationCommand.ExecuteNonQuery();
            }

            using (DbCommand eventlogUpdatesCommand = DalFactory.GetDbCommand("DELETE FROM EventLog", dbConnection))
            {
                eventlogUpdatesCommand.ExecuteNonQuery();
            }

            // Remap the location hierarchy from the old id to the new id
            new LocationTreeDb(dbConnection).RemapSubTree(oldLocationId, newLocationId);

            // This also deletes the location...
            using (DbCommand removeMovedLocationId = DalFactory.GetDbCommand("DELETE FROM Locations WHERE ID = @oldLocationId", dbConnection))
            {
                // The old row is deleted only after RemapSubTree has moved the hierarchy onto
                // newLocationId.
                removeMovedLocationId.Parameters.Add(DalFactory.GetDbParameter("@oldLocationId", SqlDbType.Int, oldLocationId));
                removeMovedLocationId.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Logic for remapping device id - this is done when an entity is moved to a new facility, where the
        /// id of that device's  location must be changed to something else. DNA for moving a device.
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="deviceSerialNumber"></param>
        /// <param name="newLocationId"></param>
        /// <param name="newToolId"></param>
        /// <param name="newDeviceSerialNumber"></param>
        /// <param name="employeeId"></param>
        /// <param name="udfCache"></param>
        public void DeviceRemap(DbConnection dbConnection, string deviceSerialNumber, int newLocationId, int newToolId, string newDeviceSerialNumber, int employeeId, IUserDefinedFieldCacheProvider udfCache)
        {
            var deviceDb = new DeviceDb(dbConnection);
            var locationDb = new LocationDb(dbConnection, false);
            var locationGetter = new WcfLocationGetter(dbConnection);
            // The device is found by serial number. When none exists, an error is logged and the
            // method returns without changing anything.
            var device = new WcfDeviceGetter(dbConnection).GetByPrimaryKey(deviceSerialNumber);

            if (device == null)
            {
                Common.Log.Write(Common.Log.Type.Error, "No device entry found for provided serial number " +
                    deviceSerialNumber + ".");
                return;
            }

            // The effect of any movement or remapping of a device
            // device id, if present
            if (newDeviceSerialNumber != null && !string.Equals(newDeviceSerialNumber, device.SerialNumber))
            {
                // When a different, non-null serial is requested, every Devices row is deleted,
                // not only this one, and the device is re-added with the new serial. A null or
                // identical serial skips the rename.
                using (DbCommand clr = DalFactory.GetDbCommand("DELETE FROM Devices", dbConnection))
                {
                    clr.ExecuteNonQuery();
                }

                device.SerialNumber = newDeviceSerialNumber;
                // Add runs after the Devices table has been emptied, so the renamed device is the
                // only row left.
                deviceDb.Add(device);

                // renaming the device is basically the same as renaming the associated location in DNA
                // simple set the serial number to the location - after "clearing" the customerid "alias" of the location
                new DeviceParametersDb(dbConnection).UpdateSingleParameter(ParameterNamesDevice.SerialNumber, newDeviceSerialNumber);
                // The device's location is renamed to the new serial and its CustomerId cleared,
                // keeping the location name in step with the device parameter set just before.
                var deviceLocation = locationGetter.GetByPrimaryKey(device.InventoryLocationId);
                deviceLocation.Name = newDeviceSerialNumber;
                deviceLocation.CustomerId = null;
                locationDb.Update(deviceLocation);
            }

            // device location id, if present
            if (device.InventoryLocationId != newLocationId)
            {
                // If newLocationId is already in use, that location is first moved to
                // locationDb.GetNextAvailableId(), which satisfies LocationRemap's check that the
                // target is free. For example, with the device at 12 and 40 occupied, location 40
                // moves to the next free id, then 12 moves to 40.
                if (locationGetter.GetByPrimaryKey(newLocationId) != null)
                {
                    var availableLocationTest = locationDb.GetNextAvailableId();
                    LocationRemap(dbConnection, newLocationId, availableLocationTest);
                }

                LocationRemap(dbConnection, device.InventoryLocationId, newLocationId);
            }
            else
            {
                Common.Log.Write("Device location id already matches new location id, no remap required");
            }

            // Touch up the device tool identity - a dual association - remap it as well
            // the tool is physically moved with the device (duh)
            WcfDevice locationDevice = new WcfDeviceGetter(dbConnection).GetByPrimaryKey(device.SerialNumber);

            // The device is re-read by its current serial, possibly the new one, so ToolId
            // reflects the row after LocationRemap. ToolId must have a value, because
            // Nullable.Value throws InvalidOperationException when it is empty.
            WcfTool correspondingTool = new WcfToolGetter(dbConnection)
                .GetByPrimaryKey(locationDevice.ToolId.Value);
            // The tool is homed at the device's own new location and saved before its id changes.
            correspondingTool.HomeLocationID = newLocationId;
            new ToolsDb(dbConnection, logChanges: false).Update(correspondingTool);

            // next, the tool - and its ID - gotta be moved over in the device - and in all possible receptacles
            var toolPackage = new WcfToolUpdate() { ToolID = correspondingTool.ID, Tool = correspondingTool };
            // ToolID keeps the old id from the object initializer, while Tool.ID is set to
            // newToolId afterwards, so RemapTool gets both. A tool moving from 7 to 250 arrives as
            // ToolID 7 and Tool.ID 250.
            toolPackage.Tool.ID = newToolId;
            new DeviceToolSyncDb(dbConnection, employeeId, udfCache).RemapTool(toolPackage, true);

            // reactivate the device's location in case it was deactivated
            var closureActivationTemp = new WcfLocationGetter(dbConnection).GetByPrimaryKey(newLocationId);
            // The location at newLocationId is re-read after all the remaps and saved with
            // CustomerId cleared.
            closureActivationTemp.CustomerId = null;
            locationDb.Update(closureActivationTemp);
        }

        /// <summary>
        /// Finds the device by inventory location, loads its tool through ToolId (which must be
        /// non-null, as .Value throws otherwise), and sets the tool's HomeLocationID to the id
        /// WcfLocationGetter.GetByChildLocationId returns for the device's location. DeviceRemap
        /// instead homes the tool at the device's own location.
        /// </summary>
        public void DeviceToolFixupPostJoin(DbConnection dbConnection, int deviceLocationId)
        {
            // basically to fix the home location reference of a tool in the device's
            // remote device association
            WcfDevice correspondingDevice = new WcfDeviceGetter(dbConnection).GetByInventoryLocationId(deviceLocationId);
            WcfTool correspondingTool = new WcfToolGetter(dbConnection)
                .GetByPrimaryKey(correspondingDevice.ToolId.Value);
            int thisNode = new WcfLocationGetter(dbConnection).GetByChildLocationId(correspondingDevice.InventoryLocationId).Id;
            correspondingTool.HomeLocationID = thisNode;
            new ToolsDb(dbConnection, logChanges: false).Update(correspondingTool);
        }
    }
}
