using System;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// The device's queue of files to move between it and the service (table
    /// FileTransferRequests), on the caller's connection, which it never closes. Requests come out
    /// oldest first and leave the queue when carried out. Times are stored as UTC ticks.
    /// </summary>
    public class FileTransferRequestDb
    {
        private const string COLUMNS = "Type, TypeIndex, FileName, SerialNumber, DownloadFromService, StartTime, EndTime, TimeStampTicks";

        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public FileTransferRequestDb(DbConnection connection)
        {
            mConnection = connection ?? throw new ArgumentNullException(nameof(connection));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Queues the request; its ID becomes the queue row's.</summary>
        public void Add(WcfFileTransferRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            using (DbCommand command = DalFactory.GetDbCommand(
                $"INSERT INTO FileTransferRequests ({COLUMNS}) VALUES " +
                "(@type, @typeIndex, @fileName, @serialNumber, @downloadFromService, @startTime, @endTime, @timeStampTicks)", mConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@type", SqlDbType.Int, (int)request.Type));
                command.Parameters.Add(DalFactory.GetDbParameter("@typeIndex", SqlDbType.Int, request.TypeIndex));
                command.Parameters.Add(DalFactory.GetDbParameter("@fileName", SqlDbType.NVarChar, request.FileName));
                command.Parameters.Add(DalFactory.GetDbParameter("@serialNumber", SqlDbType.NVarChar, request.SerialNumber));
                command.Parameters.Add(DalFactory.GetDbParameter("@downloadFromService", SqlDbType.Bit, request.DownloadFromService ? 1 : 0));
                command.Parameters.Add(DalFactory.GetDbParameter("@startTime", SqlDbType.BigInt, ToUtcTicks(request.StartTime)));
                command.Parameters.Add(DalFactory.GetDbParameter("@endTime", SqlDbType.BigInt, ToUtcTicks(request.EndTime)));
                command.Parameters.Add(DalFactory.GetDbParameter("@timeStampTicks", SqlDbType.BigInt, request.TimeStampTicks));
                command.ExecuteNonQuery();
            }
            using (DbCommand command = DalFactory.GetDbCommand("SELECT last_insert_rowid()", mConnection))
            {
                request.ID = Convert.ToInt32(command.ExecuteScalar());
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The oldest queued request, or null when none is queued. A request queued without a serial
        /// number (the device's own images and files) gets <paramref name="serialNumber"/>, the
        /// device's.
        /// </summary>
        public WcfFileTransferRequest GetTopPriority(string serialNumber)
        {
            using (DbCommand command = DalFactory.GetDbCommand($"SELECT ID, {COLUMNS} FROM FileTransferRequests ORDER BY ID LIMIT 1", mConnection))
            using (DbDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                {
                    return null;
                }
                var request = new WcfFileTransferRequest
                {
                    ID = reader.GetInt32(0),
                    Type = (FileTypes)reader.GetInt32(1),
                    TypeIndex = reader.GetInt32(2),
                    FileName = reader.IsDBNull(3) ? null : reader.GetString(3),
                    SerialNumber = reader.IsDBNull(4) ? null : reader.GetString(4),
                    DownloadFromService = reader.GetInt32(5) != 0,
                    StartTime = reader.IsDBNull(6) ? (DateTime?)null : new DateTime(reader.GetInt64(6), DateTimeKind.Utc),
                    EndTime = reader.IsDBNull(7) ? (DateTime?)null : new DateTime(reader.GetInt64(7), DateTimeKind.Utc),
                    TimeStampTicks = reader.GetInt64(8),
                };
                if (string.IsNullOrEmpty(request.SerialNumber))
                {
                    request.SerialNumber = serialNumber;
                }
                return request;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Removes the request of that ID from the queue.</summary>
        public void Delete(int id)
        {
            using (DbCommand command = DalFactory.GetDbCommand("DELETE FROM FileTransferRequests WHERE ID = @id", mConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, id));
                command.ExecuteNonQuery();
            }
        }

        //---------------------------------------------------------------------------------------------
        private static object ToUtcTicks(DateTime? time)
        {
            if (!time.HasValue)
            {
                return null;
            }
            return (time.Value.Kind == DateTimeKind.Local ? time.Value.ToUniversalTime() : time.Value).Ticks;
        }
    }
}
