using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Screen customizations and which employees and locations have them as default: the
    /// Customizations, EmployeeDefaultCustomizations and LocationDefaultCustomizations tables. Works
    /// on the caller's connection and never closes it.
    /// </summary>
    public class CustomizationDb
    {
        private readonly DbConnection mConnection;
        private readonly bool mLogChanges;

        //---------------------------------------------------------------------------------------------
        /// <param name="connection">An open connection of the caller.</param>
        /// <param name="logChanges">Whether each change is written to the log.</param>
        public CustomizationDb(DbConnection connection, bool logChanges)
        {
            mConnection = connection;
            mLogChanges = logChanges;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stores the customization under its id, replacing one stored there.</summary>
        public void Add(WcfCustomization customization)
        {
            using (DbCommand command = DeviceDbSql.Command(mConnection,
                "INSERT OR REPLACE INTO Customizations (ID, Name, Data) VALUES (@id, @name, @data)"))
            {
                DeviceDbSql.Add(command, "@id", SqlDbType.Int, customization.Id);
                DeviceDbSql.Add(command, "@name", SqlDbType.NVarChar, customization.Name);
                DeviceDbSql.Add(command, "@data", SqlDbType.NVarChar, customization.Data);
                command.ExecuteNonQuery();
            }
            if (mLogChanges)
                Log.Write($"Customization {customization.Id} '{customization.Name}' stored");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Makes each customization the default of the employee it names; a null list adds nothing.</summary>
        public void AddEmployeeRelations(IEnumerable<WcfCustomizationRelation> relations)
        {
            AddRelations("EmployeeDefaultCustomizations", "EmployeeID", relations);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Makes each customization the default of the location it names; a null list adds nothing.</summary>
        public void AddLocationRelations(IEnumerable<WcfCustomizationRelation> relations)
        {
            AddRelations("LocationDefaultCustomizations", "LocationID", relations);
        }

        //---------------------------------------------------------------------------------------------
        private void AddRelations(string table, string relatedColumn, IEnumerable<WcfCustomizationRelation> relations)
        {
            if (relations == null)
                return;

            foreach (WcfCustomizationRelation relation in relations)
            {
                using (DbCommand delete = DeviceDbSql.Command(mConnection,
                    $"DELETE FROM {table} WHERE {relatedColumn} = @relatedId AND CustomizationID = @customizationId"))
                {
                    DeviceDbSql.Add(delete, "@relatedId", SqlDbType.Int, relation.RelatedId);
                    DeviceDbSql.Add(delete, "@customizationId", SqlDbType.Int, relation.CustomizationId);
                    delete.ExecuteNonQuery();
                }
                using (DbCommand insert = DeviceDbSql.Command(mConnection,
                    $"INSERT INTO {table} ({relatedColumn}, CustomizationID) VALUES (@relatedId, @customizationId)"))
                {
                    DeviceDbSql.Add(insert, "@relatedId", SqlDbType.Int, relation.RelatedId);
                    DeviceDbSql.Add(insert, "@customizationId", SqlDbType.Int, relation.CustomizationId);
                    insert.ExecuteNonQuery();
                }
                if (mLogChanges)
                    Log.Write($"Customization {relation.CustomizationId} made default of {relatedColumn} {relation.RelatedId}");
            }
        }
    }
}
