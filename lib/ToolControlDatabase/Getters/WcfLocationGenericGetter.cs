using System;
using System.Data;
using System.Data.Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Getters
{
    /// <summary>
    /// Reads the generic work locations of the device database (table LocationGenerics). Works on
    /// the connection it is given and never closes it.
    /// </summary>
    public class WcfLocationGenericGetter
    {
        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection to the device database.</param>
        public WcfLocationGenericGetter(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The generic work location with that id, or null.</summary>
        public WcfLocationGeneric GetByPrimaryKey(int id)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection, "SELECT ID, Name FROM LocationGenerics WHERE ID = @id",
                ("@id", SqlDbType.Int, id)))
            using (DbDataReader reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    return null;
                return new WcfLocationGeneric
                {
                    Id = Convert.ToInt32(reader.GetValue(0)),
                    Name = DeviceDbSql.GetString(reader, 1)
                };
            }
        }
    }
}
