/*
 * Gathers a location's active sub-locations for sending to the service, and later renumbers local
 * locations to the ids named in a list of such entries. GetSubLocationSyncInfo reads the location
 * tree and location records to build entries pairing each local id with its parent id and full
 * location. RemapSubLocations walks a list of those entries and moves each local location to the
 * id held in its LocationUpdate. When a target id is already taken, that location is first moved
 * to a free id. Both methods work on the connection passed in and keep no state between calls.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.ServiceInterface {
    public class DeviceSubLocationSyncer {
        public WcfDeviceSubLocationSyncInfo GetSubLocationSyncInfo(DbConnection dbConnection, int locationId) {
            var locationGetter = new WcfLocationGetter(dbConnection);
            var locationTreeDb = new LocationTreeDb(dbConnection);

            //Start with getting list of all children of locationId
            var allSubLocationIds = locationTreeDb.GetListOfChildrenIds(locationId);

            // No children gives null rather than an empty info object, so callers must handle
            // null.
            if (allSubLocationIds.Count == 0) {
                return null;
            }

            var remapInfo = new WcfDeviceSubLocationSyncInfo();
            var remaps = new List<WcfDeviceLocationSyncInfo>();
            foreach (var subLocationId in allSubLocationIds) {
                var wcfSubLocation = locationGetter.GetByPrimaryKey(subLocationId);
                // Deactivated sub-locations are left out, so they are neither sent nor remapped.
                if (wcfSubLocation.Deactivated) continue;

                // The parent is looked up per child, so an entry's LocalParentId can differ from
                // locationId.
                var parentLocation = locationGetter.GetByChildLocationId(subLocationId);
                var parentLocationId = parentLocation.Id;

                var locationUpdate = new WcfDeviceLocationSyncInfo {
                    LocalLocationId = subLocationId,
                    LocalParentId = parentLocationId,
                    LocationUpdate = new WcfLocationUpdate {
                        Location = locationGetter.GetByPrimaryKey(subLocationId),
                        ParentId = parentLocationId
                    }
                };
                remaps.Add(locationUpdate);
            }

            remapInfo.LocationId = locationId;
            remapInfo.SubLocations = remaps;

            // Null is also returned when every child was deactivated.
            if (remapInfo.SubLocations.Count == 0) {
                return null;
            }

            return remapInfo;
        }

        public void RemapSubLocations(DbConnection dbConnection, List<WcfDeviceLocationSyncInfo> remaps) {
            var locationDb = new LocationDb(dbConnection);
            var locationGetter = new WcfLocationGetter(dbConnection);
            var prepper = new DevicePreServiceJoinPrepper();

            foreach (var remap in remaps) {
                int oldLocationId = remap.LocalLocationId;
                int newLocationId = remap.LocationUpdate.Location.Id;

                // A location whose id already matches needs no move.
                if (oldLocationId == newLocationId) continue;

                //The swapped over location exists, update it to use a free id and update children tools that use the old number
                if (locationGetter.GetByPrimaryKey(newLocationId) != null) {
                    var newLocalId = locationDb.GetNextAvailableId();
                    prepper.LocationRemap(dbConnection, newLocationId, newLocalId);

                    //Make sure we update the corresponding location object on any uncomplteed remaps
                    var uncompletedRemap = remaps.FirstOrDefault(r => r.LocalLocationId == newLocationId);
                    if (uncompletedRemap != null)
                        uncompletedRemap.LocalLocationId = newLocalId;
                }
                prepper.LocationRemap(dbConnection, oldLocationId, newLocationId);
            }
        }
    }
}
