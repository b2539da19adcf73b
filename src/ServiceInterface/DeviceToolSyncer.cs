/*
 * Pushes the device's local tool records to the service in batches and writes the service's answer
 * back to the local database. SyncWithService reads all pending tool updates on one connection,
 * then sends them in batches of 100 through ToolUpdateToServiceHandleInfoConflict. When the
 * service rejects a batch with NotUnique validation errors, that method clears the clashing Tag,
 * ColorTag or CustomerID on the named tools and adds a remove status with event logs. It then
 * resends the batch once. Each batch's returned tools and logs are then written by
 * RemapDeviceTools inside its own TransactionScope on a new connection.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.ServiceModel;
using System.Transactions;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlOperations.EventLog.DbChange;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using static Common.Log;

namespace ToolControlDevice.ServiceInterface {
    public class DeviceToolSyncer {
        /// <summary>
        /// Status added to a tool whose clashing field was cleared; the existing statuses are
        /// checked for it first, so one update never gets it twice.
        /// </summary>
        private const int RemoveStatusId = 31;

        public void SyncWithService(IDeviceService service, DbConnectionStringBuilder dbConnectionString, int employeeId,
            IUserDefinedFieldCacheProvider udfCache) {
            Write("About to sync tools to service");
            List<WcfToolUpdate> toolUpdates;
            // This read connection is disposed before any service call, so no connection stays
            // open across the network calls.
            using (var conn = DalFactory.GetDbConnection(dbConnectionString)) {
                conn.Open();
                var deviceToolSyncDb = new DeviceToolSyncDb(conn, employeeId, udfCache);

                toolUpdates = deviceToolSyncDb.GetToolSyncInfoForService();
            }
            int toolsToSyncCount = toolUpdates.Count;
            const int toolsPerBatch = 100;

            Write($"Syncing {toolsToSyncCount} local tools to service in batches of {toolsPerBatch}");
            // Example: 250 updates give batches starting at 0, 100 and 200 with 100, 100 and 50
            // tools, since Take returns fewer on the last one.
            for (int toolsToSkip = 0; toolsToSkip < toolsToSyncCount; toolsToSkip += toolsPerBatch) {
                var nextUpdateBatch = toolUpdates.Skip(toolsToSkip).Take(toolsPerBatch).ToList();

                Write($"Syncing local tools starting at index {toolsToSkip}");
                // Only the event logs are kept; the conflict flag is discarded. wcfToolUpdates is
                // the list the service returned, not the list sent.
                var syncEventLogs = ToolUpdateToServiceHandleInfoConflict(nextUpdateBatch, service, out var wcfToolUpdates).Item2;
                
                using (var transaction = new TransactionScope()) {
                    using (var conn = DalFactory.GetDbConnection(dbConnectionString)) {
                        conn.Open();

                        var deviceToolSyncDb = new DeviceToolSyncDb(conn, employeeId, udfCache);
                        deviceToolSyncDb.RemapDeviceTools(wcfToolUpdates, syncEventLogs);
                    }

                    // Complete is reached only if RemapDeviceTools returns, so a batch that throws
                    // is not committed, while batches completed earlier are not undone.
                    transaction.Complete();
                }
            }


            Write("Done syncing tools to service");
        }

        /// <summary>
        ///     Tool records are treated as ONE:MANY between the device and service. There are some (RARE)
        ///     cases where a tool is removed from one device and added to another during sync.
        ///     The services' remap function presently does not handle renumbering local tool ids, so we must update
        ///     both device and service record numbers manually
        /// </summary>
        /// <param name="toolUpdates"></param>
        /// <param name="service"></param>
        /// <param name="syncResults">"Changed" local ToolId to service toolId</param>
        /// <returns>True if an info conflict occurred while attempting to save the tools</returns>
        public static (bool, List<WcfEventLog>) ToolUpdateToServiceHandleInfoConflict(List<WcfToolUpdate> toolUpdates,
            IDeviceService service, out List<WcfToolUpdate> syncResults) {
            var infoConflictOccurred = false;
            var syncEventLogs = new List<WcfEventLog>();
            // Every path that returns has assigned this from a successful UpdateTools call; all
            // failure paths throw.
            syncResults = null;
            try {
                //Send inventory to service
                syncResults = service.UpdateTools(toolUpdates);
            } catch (FaultException<CustomFault> fe) {
                // A fault without validation errors goes to the else branch and is rethrown with
                // the fault's condition, with no retry.
                if (fe.Detail.ValidationErrors != null && fe.Detail.ValidationErrors.Length > 0) {
                    Write(Common.Log.Type.Warning,
                        $"Received {fe.Detail.ValidationErrors.Length} validation errors from service, attempting to correct");
                    //This block is responsible for correcting incorrect toolId to tool field mappings 
                    infoConflictOccurred = true;
                    // One timestamp is shared by every cleared-field log and added status in this
                    // pass.
                    var validationDate = DateTime.UtcNow;
                    foreach (var validationError in fe.Detail.ValidationErrors) {
                        Write(validationError.LogInfo());

                        if (validationError.Type == ValidationErrorTypes.NotUnique) {
                            // The tool is matched by ToolID against the error's ItemId, taking the
                            // first match.
                            var problemToolUpdate =
                                toolUpdates.FirstOrDefault(ltu => ltu.ToolID == validationError.ItemId);

                            //Remove this mapping from the tool
                            if (problemToolUpdate != null) {
                                string clearedFieldDbName;
                                // Only these three fields can be cleared; any other field aborts
                                // the sync with an exception naming the field.
                                switch (validationError.Field) {
                                    case FieldTypes.Tag:
                                        problemToolUpdate.Tool.Tag = null;
                                        clearedFieldDbName = GUIStrings.Tag;
                                        break;
                                    case FieldTypes.ColorTag:
                                        problemToolUpdate.Tool.ColorTag = null;
                                        clearedFieldDbName = GUIStrings.ColorIdTag;
                                        break;
                                    case FieldTypes.CustomerId:
                                        problemToolUpdate.Tool.CustomerID = null;
                                        clearedFieldDbName = GUIStrings.CustomerId;
                                        break;
                                    default:
                                        Write(Common.Log.Type.Error, "Unexpected field identified as NotUnique");
                                        throw new ToolControlSystem.ToolControlException(new ConditionInfo(
                                            ConditionCodes.DeviceSyncFailure,
                                            ConditionLocations.DeviceToolSyncerFieldError,
                                            validationError.Field.ToString()));
                                }


                                // The log records the tool's locations, whether it sits in a
                                // pocket, the owner from UniqueOwnerId, the cleared field's name
                                // and the clashing value.
                                syncEventLogs.Add(ToolSyncLogBuilder.InfoClearedDueToConflict(validationDate,
                                                                                              problemToolUpdate.Tool.DeviceLocationID,
                                                                                              problemToolUpdate.Tool.HomeLocationID,
                                                                                              problemToolUpdate.Tool.PocketID != null,
                                                                                              problemToolUpdate.ToolID,
                                                                                              validationError.UniqueOwnerId,
                                                                                              clearedFieldDbName,
                                                                                              validationError.ViolationValue));

                                //Add a "Remove" status if one already does not exist
                                if (problemToolUpdate.ToolStatuses?.Any(s =>
                                        s.StatusID == RemoveStatusId &&
                                        s.ToolID == problemToolUpdate.ToolID) != true) {
                                    // ToolStatuses may be null; the ?.Any(...) != true test treats
                                    // null as having no remove status, and the list then starts
                                    // empty.
                                    var statuses = problemToolUpdate.ToolStatuses?.ToList() ??
                                                   new List<WcfToolStatus>();

                                    statuses.Add(new WcfToolStatus {
                                        StatusID = RemoveStatusId,
                                        DateApplied = validationDate,
                                        EmployeeID = null,
                                        ToolID = problemToolUpdate.ToolID,
                                        Info = null
                                    });
                                    // The array is replaced on the update object itself, so the
                                    // retry below sends the new status.
                                    problemToolUpdate.ToolStatuses = statuses.ToArray();

                                    // A matching status-added event is logged with the same date
                                    // and the tool's device location.
                                    syncEventLogs.Add(ToolStatusLogBuilder.Added(null, null,
                                                                                 problemToolUpdate.ToolID,
                                                                                 problemToolUpdate.Tool.HomeLocationID,
                                                                                 null,
                                                                                 RemoveStatusId,
                                                                                 new EventLogInfo {
                                                                                     DeviceLocationId =
                                                                                         problemToolUpdate.Tool
                                                                                             .DeviceLocationID
                                                                                 },
                                                                                 date: validationDate));
                                }
                            } else {
                                Write(Common.Log.Type.Error, "Could not find toolID to correct validation error");
                                throw new ToolControlSystem.ToolControlException(new ConditionInfo(
                                    ConditionCodes.DeviceSyncFailure, 
                                    ConditionLocations.DeviceToolSyncerNullToolId,
                                    validationError.ItemId.ToString()));
                            }
                        } else {
                            // Any error type other than NotUnique aborts with all validation
                            // errors, even if earlier errors in the loop were already corrected on
                            // toolUpdates.
                            throw new ToolControlValidationException(fe.Detail.Condition.Location,
                                                                     fe.Detail.ValidationErrors.ToList());
                        }
                    }

                    // The whole batch is resent with its corrections. A second fault of this type
                    // is not retried again and becomes a ToolControlException with that fault's
                    // condition.
                    Write("Retrying inventory sync");
                    try {
                        syncResults = service.UpdateTools(toolUpdates);
                    } catch (FaultException<CustomFault> fe2) {
                        //Fail out, something must have gone wrong if the second update fails
                        throw new ToolControlSystem.ToolControlException(fe2.Detail.Condition);
                    }
                } else {
                    throw new ToolControlSystem.ToolControlException(fe.Detail.Condition);
                }
            } catch (CommunicationObjectFaultedException ex) {
                // Channel faults are logged and rethrown unchanged.
                Write(Common.Log.Type.Error, ex.Message);

                throw;
            } catch (CommunicationObjectAbortedException ex) {
                Write(Common.Log.Type.Error, ex.Message);

                throw;
            } catch (Exception ex) {
                // These clauses only see exceptions from the first UpdateTools call; exceptions
                // thrown inside the fault handler above, including from the retry, pass through
                // without being logged here.
                Write(ex);
                throw;
            }

            // The flag is true only when corrections were made and the retry succeeded.
            return (infoConflictOccurred, syncEventLogs);
        }
    }
}
