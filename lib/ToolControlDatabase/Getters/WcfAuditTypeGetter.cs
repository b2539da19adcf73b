using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads the audit types of the device database (table AuditTypes) and where they are offered
    /// (AuditTypes_Locations). Works on the connection it is given and never closes it.
    /// </summary>
    public class WcfAuditTypeGetter
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        public WcfAuditTypeGetter(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The audit types offered at the location: those linked to it or to one of its ancestors
        /// (an audit type linked to a location holds for every location under it), by id.
        /// </summary>
        public List<WcfAuditType> FilterByLocation(int locationId)
        {
            var auditTypes = new List<WcfAuditType>();
            using (DbCommand command = DeviceDbSql.Command(mConnection,
                @"SELECT ID, Name, ToolType, ConfirmationType, AssumeConfirm, DualUser, CustomText FROM AuditTypes
                  WHERE ID IN (SELECT AuditTypeID FROM AuditTypes_Locations
                               WHERE LocationID = @locationId
                               OR LocationID IN (SELECT Ancestor FROM LocationsClosure WHERE Descendant = @locationId))
                  ORDER BY ID",
                ("@locationId", SqlDbType.Int, locationId)))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    auditTypes.Add(new WcfAuditType
                    {
                        Id = Convert.ToInt32(reader.GetValue(0)),
                        Name = DeviceDbSql.GetString(reader, 1),
                        ToolType = (AuditToolTypes)(DeviceDbSql.GetNullableInt(reader, 2) ?? 0),
                        ConfirmationType = (AuditConfirmationTypes)(DeviceDbSql.GetNullableInt(reader, 3) ?? 0),
                        AssumeConfirm = DeviceDbSql.GetBool(reader, 4),
                        DualUser = DeviceDbSql.GetBool(reader, 5),
                        CustomText = DeviceDbSql.GetString(reader, 6) ?? string.Empty
                    });
                }
            }
            return auditTypes;
        }
    }
}
