/*
 * Restores a device's local database from the service for the location it is joining. Each
 * override reports progress, logs its name and deserializes one stream of records, most of them
 * keyed by mJoiningLocationId. It then bulk-writes them through the matching local db class.
 * Issued tools, maintenance, status and kit syncs then purge rows tied to deactivated tools and
 * record a pending update per received record. The same pattern runs in every method: write, clean
 * up, then notify.
 */
using System;
using System.Linq;
using ToolControlDatabase.Update;
using ToolControlGUI;
using ToolControlGUI.ServiceInterface;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.ServiceInterface {
	public class DbSyncerRestore : AbstractDeviceDbSyncer {
		/// <summary>
		/// The device's own location id becomes the joining location used to filter every
		/// location-scoped request below.
		/// </summary>
		public DbSyncerRestore(int deviceLocationId, IDisplayManagerInfo info)
			: base(deviceLocationId, info)
		{}

		protected override void BatteriesSync() {
			SynchronizationStatusUpdated(GUIStrings.Batteries);
			mLog.Append("BatteriesSync ");
			// DataKey limits the stream to batteries at the joining location rather than every
			// battery known to the service.
			var results = DeserializeStreamRequest<WcfBattery>(new WcfDbStreamRequest {
				DataType = DbStreamDataTypes.Batteries_AtLocation,
				DataKey = mJoiningLocationId
			});
			WriteItemsToDbBulk(results, new BatteryDb(mDbConnection));
		}

		protected override void DevicesSync() {
			SynchronizationStatusUpdated(GUIStrings.Devices);
			mLog.Append("DevicesSync ");
			// Devices are fetched for all locations, not only the joining one.
			var results = DeserializeStreamRequest<WcfDevice>(DbStreamDataTypes.Devices);
			// Devices belonging to another location keep their rows but lose their tool link. For
			// example, with joining location 5, a device at location 7 with ToolId 12 is written
			// with ToolId null.
			results.Where(d => d.InventoryLocationId != mJoiningLocationId)
				.ToList()
				.ForEach(d => d.ToolId = null);

			WriteItemsToDbBulk(results, new DeviceDb(mDbConnection));
		}

		protected override void DeviceParameterSync() {
			SynchronizationStatusUpdated(GUIStrings.Device + " - " + GUIStrings.Parameters);
			mLog.Append("DeviceParameterSync ");
			var results = DeserializeStreamRequest<WcfParameter>(
				new WcfDbStreamRequest {
					DataType = DbStreamDataTypes.DeviceParameters_AtLocation,
					DataKey = mJoiningLocationId
				});
			WriteItemsToDbBulk(results, new DeviceParametersDb(mDbConnection));
		}

		protected override void IssuedToolsSync() {
			SynchronizationStatusUpdated(GUIStrings.ToolsIssued);
			mLog.Append("IssuedToolsSync ");
            var issuedDb = new IssuedToolDb(mDbConnection);
			var results = DeserializeStreamRequest<WcfIssuedTool>(
				new WcfDbStreamRequest {
					DataType = DbStreamDataTypes.IssuedTools_AtLocation,
					DataKey = mJoiningLocationId
				});
			WriteItemsToDbBulk(results, issuedDb);
            // Runs after the bulk write, so any just-written rows for deactivated tools are
            // removed as well.
            issuedDb.DeleteAllAssignedToDeactivatedTools();
            var pendingDb = new PendingUpdateDb(mDbConnection);
            // One pending update object is reused for the loop; only ToolId changes. UpdateType
            // sets both the location and the kiosk tool-addition flags.
            var wcfPend = new WcfPendingUpdate {
                TimeUpdated = DateTime.UtcNow,
                LocationId = mJoiningLocationId,
                UpdateType = PendingUpdateTypes.Location_ToolAdditions | PendingUpdateTypes.Kiosk_ToolAdditions
            };
            // One UpdateForDevice call per received record: an empty stream records nothing, and a
            // tool appearing twice is updated twice.
            foreach(WcfIssuedTool issuedTool in results) {
                wcfPend.ToolId = issuedTool.ToolId;
                pendingDb.UpdateForDevice(wcfPend);
            }
        }

		protected override void PalletsSync() {
			SynchronizationStatusUpdated(GUIStrings.Pallets);
			mLog.Append("PalletsSync ");
			// Uses the overload taking data type and key directly, equivalent to the request
			// objects built elsewhere in this class.
			var results = DeserializeStreamRequest<WcfPallet>(DbStreamDataTypes.Pallets_AtLocation, mJoiningLocationId);
			WriteItemsToDbBulk(results, new PalletsDb(mDbConnection));
		}

		protected override void PocketsSync() {
			SynchronizationStatusUpdated(GUIStrings.Pockets);
			mLog.Append("PocketsSync ");
			var results = DeserializeStreamRequest<WcfPocket>(
				new WcfDbStreamRequest {
					DataType = DbStreamDataTypes.Pockets_AtLocation,
					DataKey = mJoiningLocationId
				});
			WriteItemsToDbBulk(results, new PocketsDb(mDbConnection, mUseServiceDb));
		}

		protected override void PocketSignaturesSync() {
			SynchronizationStatusUpdated(GUIStrings.Pockets + " " + GUIStrings.Data);
			mLog.Append("PocketSignaturesSync ");
			var results = DeserializeStreamRequest<WcfPocketSignature>(
				new WcfDbStreamRequest {
					DataType = DbStreamDataTypes.PocketSignatures_AtLocation,
					DataKey = mJoiningLocationId
				});
			// The pocket signature db also receives the joining location id, unlike most db
			// classes here, which get only the connection.
			WriteItemsToDbBulk(results, new PocketSignaturesDb(mDbConnection, mJoiningLocationId));
		}

		protected override void DrawerDataSync() {
			SynchronizationStatusUpdated(GUIStrings.Drawer + " " + GUIStrings.Data);
			mLog.Append("DrawerDataSync ");
			// Although the data type lacks the _AtLocation suffix, the request is still keyed by
			// the joining location.
			var results = DeserializeStreamRequest<WcfDrawerData>(
				new WcfDbStreamRequest {
					DataType = DbStreamDataTypes.DrawerData,
					DataKey = mJoiningLocationId
				});
			WriteItemsToDbBulk(results, new DrawerDataDb(mDbConnection));
		}

		protected override void ROIsSync() {
			SynchronizationStatusUpdated(GUIStrings.ROIs);
			mLog.Append("ROIsSync ");
			var results = DeserializeStreamRequest<WcfRoi>(
				new WcfDbStreamRequest {
					DataType = DbStreamDataTypes.Rois_AtLocation,
					DataKey = mJoiningLocationId
				});
			WriteItemsToDbBulk(results, new RoiDb(mDbConnection, mUseServiceDb));
		}

		protected override void ToolMaintenancesSync() {
			SynchronizationStatusUpdated(GUIStrings.ToolMaintenance);
			mLog.Append("ToolMaintenancesSync ");
            var toolMaintenanceDb = new ToolMaintenanceDb(mDbConnection);
			var results = DeserializeStreamRequest<WcfToolMaintenance>(
				new WcfDbStreamRequest {
					DataType = DbStreamDataTypes.ToolMaintenance_AtLocation,
					DataKey = mJoiningLocationId
				});
			WriteItemsToDbBulk(results, toolMaintenanceDb);
            // Cleanup follows the write so maintenance records for deactivated tools do not
            // survive the restore.
            toolMaintenanceDb.DeleteAllAssignedToDeactivatedTools();
            var pendingDb = new PendingUpdateDb(mDbConnection);
            // Same reuse as in IssuedToolsSync, flagged for tool maintenance actions at both
            // location and kiosk level.
            var wcfPend = new WcfPendingUpdate {
                TimeUpdated = DateTime.UtcNow,
                LocationId = mJoiningLocationId,
                UpdateType = PendingUpdateTypes.Location_ToolMaintActions | PendingUpdateTypes.Kiosk_ToolMaintActions
            };
            foreach(WcfToolMaintenance toolMain in results) {
                wcfPend.ToolId = toolMain.ToolId;
                pendingDb.UpdateForDevice(wcfPend);
            }
        }

		protected override void ToolParentChildsSync() {
			SynchronizationStatusUpdated(GUIStrings.Kits);
			mLog.Append("ToolParentChildsSync ");
            var toolParentDb = new ToolsParentChildDb(mDbConnection);
			var results = DeserializeStreamRequest<WcfToolsParentChild>(
				new WcfDbStreamRequest {
					DataType = DbStreamDataTypes.ToolParentChilds_AtLocation,
					DataKey = mJoiningLocationId
				});
			WriteItemsToDbBulk(results, toolParentDb);
            // Removes kit relations whose parent is a deactivated tool; top parent ids are
            // refreshed only afterwards so the refresh sees the final set of relations.
            toolParentDb.DeleteAllWithParentsAssignedToDeactivatedTools();
            toolParentDb.RefreshAllTopParentIds();
            
            var pendingDb = new PendingUpdateDb(mDbConnection);
            var wcfPend = new WcfPendingUpdate {
                TimeUpdated = DateTime.UtcNow,
                LocationId = mJoiningLocationId,
                UpdateType = PendingUpdateTypes.Location_KitMemberChanges | PendingUpdateTypes.Kiosk_KitMemberChanges 
            };
            foreach(WcfToolsParentChild toolMain in results) {
                // Pending updates for kit changes are recorded against the parent (kit) tool, not
                // the child member.
                wcfPend.ToolId = toolMain.ParentId;
                pendingDb.UpdateForDevice(wcfPend);
            }
        }

		protected override void ToolsSync() {
			// The progress label reuses the localized Tools tab string from the hot-link enum
			// text.
			SynchronizationStatusUpdated(EnumStrings.HotLinkTargetTypes_ToolsTab);
			mLog.Append("ToolsSync ");
			var results = DeserializeStreamRequest<WcfTool>(
				new WcfDbStreamRequest {
					DataType = DbStreamDataTypes.Tools_AtLocation,
					DataKey = mJoiningLocationId
				});
			WriteItemsToDbBulk(results, new ToolsDb(mDbConnection, mUseServiceDb));
		}

		protected override void ToolStatusSync() {
			SynchronizationStatusUpdated(GUIStrings.Status);
			mLog.Append("ToolStatusSync ");
            var toolStatusDb = new ToolStatusDb(mDbConnection);
			var results = DeserializeStreamRequest<WcfToolStatus>(
				new WcfDbStreamRequest {
					DataType = DbStreamDataTypes.ToolStatus_AtLocation,
					DataKey = mJoiningLocationId
				});
			WriteItemsToDbBulk(results, toolStatusDb);
            // As with issued tools and maintenance, status rows for deactivated tools are dropped
            // after the write.
            toolStatusDb.DeleteAllAssignedToDeactivatedTools();
            var pendingDb = new PendingUpdateDb(mDbConnection);
            var wcfPend = new WcfPendingUpdate {
                TimeUpdated = DateTime.UtcNow,
                LocationId = mJoiningLocationId,
                UpdateType = PendingUpdateTypes.Location_ToolStsActions | PendingUpdateTypes.Kiosk_ToolStsActions
            };
            foreach(WcfToolStatus toolSts in results) {
                // This record type exposes the tool id as ToolID; each status record queues a tool
                // status action update.
                wcfPend.ToolId = toolSts.ToolID;
                pendingDb.UpdateForDevice(wcfPend);
            }
        }
	}
}
