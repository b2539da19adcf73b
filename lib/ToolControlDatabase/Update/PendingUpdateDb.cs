using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// The device's queue of changes to send to the service (table PendingUpdates), on the
    /// caller's connection, which it never closes. One row stands for one change kind of one row
    /// (kind, UpdateID, ToolID, LocationID): queuing it again only renews its time, and a row is
    /// removed only if it was not renewed since it was read, so a change made during an upload
    /// stays queued. Rows come out oldest first. Times are stored as UTC ticks.
    /// </summary>
    public class PendingUpdateDb
    {
        private const string COLUMNS = "UpdateType, UpdateID, ToolID, LocationID, TimeUpdated";

        /// <summary>The kinds whose ToolID is a tool (for drawer syncs it holds an employee).</summary>
        private static readonly PendingUpdateTypes[] ToolUpdateTypes =
        {
            PendingUpdateTypes.ToolUpdate,
            PendingUpdateTypes.QuantityUpdate,
            PendingUpdateTypes.StatusUpdate,
            PendingUpdateTypes.ToolMaintenanceUpdate,
            PendingUpdateTypes.ToolNonMaintenanceUpdate,
            PendingUpdateTypes.PocketIdUpdate,
            PendingUpdateTypes.KitToolUpdate,
            PendingUpdateTypes.ToolDeactivateUpdate,
            PendingUpdateTypes.ToolResponsibilityUpdate,
        };

        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public PendingUpdateDb(DbConnection connection)
        {
            mConnection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Queues the change for the service: a row of the same kind, UpdateID, ToolID and
        /// LocationID gets the update's time, otherwise a row is added.
        /// </summary>
        public void UpdateForDevice(WcfPendingUpdate update)
        {
            if (update == null)
            {
                throw new ArgumentNullException(nameof(update));
            }
            const string where = "UpdateType = @updateType AND UpdateID = @updateId AND ToolID = @toolId AND LocationID = @locationId";
            using (DbCommand command = DalFactory.GetDbCommand($"UPDATE PendingUpdates SET TimeUpdated = @timeUpdated WHERE {where}", mConnection))
            {
                AddParameters(command, update);
                if (command.ExecuteNonQuery() > 0)
                {
                    return;
                }
            }
            using (DbCommand command = DalFactory.GetDbCommand(
                $"INSERT INTO PendingUpdates ({COLUMNS}) VALUES (@updateType, @updateId, @toolId, @locationId, @timeUpdated)", mConnection))
            {
                AddParameters(command, update);
                command.ExecuteNonQuery();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The oldest queued change, or null when none is queued.</summary>
        public WcfPendingUpdate GetTopPriority()
        {
            using (DbCommand command = DalFactory.GetDbCommand($"SELECT {COLUMNS} FROM PendingUpdates ORDER BY ID LIMIT 1", mConnection))
            {
                List<WcfPendingUpdate> updates = Read(command);
                return updates.Count > 0 ? updates[0] : null;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every queued tool change of the tool, oldest first (drawer syncs, whose ToolID holds an employee, are left out).</summary>
        public List<WcfPendingUpdate> GetAllUpdatesForToolID(int toolId)
        {
            var kinds = new string[ToolUpdateTypes.Length];
            for (int i = 0; i < kinds.Length; i++)
            {
                kinds[i] = "@kind" + i;
            }
            using (DbCommand command = DalFactory.GetDbCommand(
                $"SELECT {COLUMNS} FROM PendingUpdates WHERE ToolID = @toolId AND UpdateType IN ({string.Join(", ", kinds)}) ORDER BY ID", mConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, toolId));
                for (int i = 0; i < kinds.Length; i++)
                {
                    command.Parameters.Add(DalFactory.GetDbParameter(kinds[i], SqlDbType.Int, (int)ToolUpdateTypes[i]));
                }
                return Read(command);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Removes the queued change, as read from this queue. A row queued again after it was read
        /// (its time renewed) stays, so that change is sent too.
        /// </summary>
        public void Delete(WcfPendingUpdate update)
        {
            if (update == null)
            {
                throw new ArgumentNullException(nameof(update));
            }
            using (DbCommand command = DalFactory.GetDbCommand(
                "DELETE FROM PendingUpdates WHERE UpdateType = @updateType AND UpdateID = @updateId AND ToolID = @toolId " +
                "AND LocationID = @locationId AND TimeUpdated = @timeUpdated", mConnection))
            {
                AddParameters(command, update);
                command.ExecuteNonQuery();
            }
        }

        //---------------------------------------------------------------------------------------------
        private static void AddParameters(DbCommand command, WcfPendingUpdate update)
        {
            command.Parameters.Add(DalFactory.GetDbParameter("@updateType", SqlDbType.Int, (int)update.UpdateType));
            command.Parameters.Add(DalFactory.GetDbParameter("@updateId", SqlDbType.Int, update.UpdateId));
            command.Parameters.Add(DalFactory.GetDbParameter("@toolId", SqlDbType.Int, update.ToolId));
            command.Parameters.Add(DalFactory.GetDbParameter("@locationId", SqlDbType.Int, update.LocationId));
            command.Parameters.Add(DalFactory.GetDbParameter("@timeUpdated", SqlDbType.BigInt, ToUtcTicks(update.TimeUpdated)));
        }

        //---------------------------------------------------------------------------------------------
        private static long ToUtcTicks(DateTime time)
        {
            return (time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time).Ticks;
        }

        //---------------------------------------------------------------------------------------------
        private static List<WcfPendingUpdate> Read(DbCommand command)
        {
            var updates = new List<WcfPendingUpdate>();
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    updates.Add(new WcfPendingUpdate
                    {
                        UpdateType = (PendingUpdateTypes)reader.GetInt32(0),
                        UpdateId = reader.GetInt32(1),
                        ToolId = reader.GetInt32(2),
                        LocationId = reader.GetInt32(3),
                        TimeUpdated = new DateTime(reader.GetInt64(4), DateTimeKind.Utc),
                    });
                }
            }
            return updates;
        }
    }
}
