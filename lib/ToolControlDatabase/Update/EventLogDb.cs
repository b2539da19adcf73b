using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// The device's queue of event logs for the service (table EventLog), on the caller's
    /// connection, which it never closes. Each row holds one log as its data contract (the XML the
    /// service is sent), so every member a log carries is kept; logs are uploaded in batches,
    /// oldest first, and removed once the service has them.
    /// </summary>
    public class EventLogDb
    {
        /// <summary>The most logs one upload carries.</summary>
        private const int BATCH_SIZE = 100;

        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(WcfEventLog));

        private readonly DbConnection mConnection;
        private readonly bool mLogUploads;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">The caller's open connection.</param>
        /// <param name="logUploads">True for the uploader: each batch read and removed is written to the program log.</param>
        public EventLogDb(DbConnection connection, bool logUploads)
        {
            mConnection = connection ?? throw new ArgumentNullException(nameof(connection));
            mLogUploads = logUploads;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Queues the logs in their order; each log's ID becomes its queue row's. Null entries are left out.</summary>
        public void AddEventLogs(IEnumerable<WcfEventLog> eventLogs)
        {
            if (eventLogs == null)
            {
                return;
            }
            foreach (WcfEventLog eventLog in eventLogs)
            {
                if (eventLog == null)
                {
                    continue;
                }
                using (DbCommand command = DalFactory.GetDbCommand("INSERT INTO EventLog (Data) VALUES (@data)", mConnection))
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@data", SqlDbType.NVarChar, Serialize(eventLog)));
                    command.ExecuteNonQuery();
                }
                using (DbCommand command = DalFactory.GetDbCommand("SELECT last_insert_rowid()", mConnection))
                {
                    eventLog.ID = Convert.ToInt32(command.ExecuteScalar());
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The oldest queued logs, at most one batch; empty when none are queued.</summary>
        public List<WcfEventLog> GetNextBatch()
        {
            var batch = new List<WcfEventLog>();
            var unreadable = new List<int>();
            using (DbCommand command = DalFactory.GetDbCommand("SELECT ID, Data FROM EventLog ORDER BY ID LIMIT @batchSize", mConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@batchSize", SqlDbType.Int, BATCH_SIZE));
                using (DbDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int id = reader.GetInt32(0);
                        WcfEventLog eventLog = Deserialize(id, reader.IsDBNull(1) ? null : reader.GetString(1));
                        if (eventLog == null)
                        {
                            unreadable.Add(id);
                            continue;
                        }
                        eventLog.ID = id;
                        batch.Add(eventLog);
                    }
                }
            }
            // A row that cannot be read would stay at the head of the queue for good, so it goes.
            foreach (int id in unreadable)
            {
                using (DbCommand command = DalFactory.GetDbCommand("DELETE FROM EventLog WHERE ID = @id", mConnection))
                {
                    command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, id));
                    command.ExecuteNonQuery();
                }
            }
            if (mLogUploads && batch.Count > 0)
            {
                Log.Write($"Event log batch of {batch.Count}, IDs {batch[0].ID} to {batch[batch.Count - 1].ID}");
            }
            return batch;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Removes the logs up to and including that ID: the batches the service has received.</summary>
        public void DeleteIdAndBelow(int id)
        {
            using (DbCommand command = DalFactory.GetDbCommand("DELETE FROM EventLog WHERE ID <= @id", mConnection))
            {
                command.Parameters.Add(DalFactory.GetDbParameter("@id", SqlDbType.Int, id));
                int removed = command.ExecuteNonQuery();
                if (mLogUploads)
                {
                    Log.Write($"Event logs up to ID {id} uploaded, {removed} removed from the queue");
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Which upload queues of the device hold anything: event logs or pending updates, file transfer requests.</summary>
        public DeviceDataToServicePendingValues IsAnyServiceUpdates()
        {
            var pending = DeviceDataToServicePendingValues.None;
            if (HasRows("EventLog") || HasRows("PendingUpdates"))
            {
                pending |= DeviceDataToServicePendingValues.EventLogOrPendingUpdate;
            }
            if (HasRows("FileTransferRequests"))
            {
                pending |= DeviceDataToServicePendingValues.FileTransfer;
            }
            return pending;
        }

        //---------------------------------------------------------------------------------------------
        private bool HasRows(string table)
        {
            using (DbCommand command = DalFactory.GetDbCommand($"SELECT EXISTS (SELECT 1 FROM [{table}])", mConnection))
            {
                return Convert.ToInt64(command.ExecuteScalar()) != 0;
            }
        }

        //---------------------------------------------------------------------------------------------
        private static string Serialize(WcfEventLog eventLog)
        {
            using (var text = new StringWriter())
            {
                using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    Serializer.WriteObject(writer, eventLog);
                }
                return text.ToString();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The log a row holds, or null (logged) when the row cannot be read as one.</summary>
        private static WcfEventLog Deserialize(int id, string data)
        {
            try
            {
                using (var text = new StringReader(data ?? string.Empty))
                using (XmlReader reader = XmlReader.Create(text, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                {
                    return (WcfEventLog)Serializer.ReadObject(reader);
                }
            }
            catch (Exception ex) when (ex is SerializationException || ex is XmlException || ex is InvalidCastException)
            {
                Log.Write(Log.Type.Error, $"Event log {id} cannot be read and is dropped: {ex.Message}");
                return null;
            }
        }
    }
}
