/*
 * Adapts the base DbSyncer for device applications. It keeps the id of the location the device is
 * joining, which subclasses use to request location-scoped data. It turns the notification,
 * report, scheduled report and service parameter syncs into no-ops, and gives customization a
 * device-specific sync.
 */
using ToolControlDatabase.Update;
using ToolControlGUI;
using ToolControlGUI.ServiceInterface;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.ServiceInterface {
	/// <summary>
	/// Used when syncing from the service to specific device applications
	/// </summary>
	public class AbstractDeviceDbSyncer : DbSyncer {
		/// <summary>
		/// Set once in the constructor; derived syncers pass it as the DataKey of location-scoped
		/// stream requests.
		/// </summary>
		protected readonly int mJoiningLocationId;

		protected AbstractDeviceDbSyncer(int joiningLocationId, IDisplayManagerInfo info)
			: base(info) {
			mJoiningLocationId = joiningLocationId;
		}

		protected override void NotificationsSync()
		{ }

		protected override void ReportsSync()
		{ }

		protected override void ScheduledReportsSync()
		{ }

		protected override void ServiceParametersSync()
		{ }

		protected override void CustomizationSync() {
			SynchronizationStatusUpdated(GUIStrings.Customization);
			mLog.Append("CustomizationSync ");
			// Customizations are written before their relations so that the employee and location
			// links added below refer to rows already present.
			var custDb = new CustomizationDb(mDbConnection, mUseServiceDb);
			var results = DeserializeStreamRequest<WcfCustomization>(DbStreamDataTypes.Customization);
			WriteItemsToDbBulk(results, custDb);
			mLog.Append("Employee customizations: ");
			var empCustomizations = DeserializeStreamRequest<WcfCustomizationRelation>(DbStreamDataTypes.CustomizationEmployeesRelation);
			custDb.AddEmployeeRelations(empCustomizations);
			mLog.Append("\nLocation customizations: ");
			var locCustomizations = DeserializeStreamRequest<WcfCustomizationRelation>(DbStreamDataTypes.CustomizationLocationsRelation);
			custDb.AddLocationRelations(locCustomizations);
			mLog.Append("\n");
		}
	}
}
