using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using ToolControlDatabase;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.UserDefinedFields
{
    /// <summary>
    /// The program's cache of the user-defined fields (table UserDefinedFields). It is empty until
    /// <see cref="RefreshCache"/> reads the table; readers on any thread get the last list read.
    /// </summary>
    public class UserDefinedFieldCacheManager : IUserDefinedFieldCacheProvider
    {
        private readonly object mLock = new object();
        private Dictionary<UserDefinedFieldTargets, IReadOnlyList<WcfUserDefinedField>> mFieldsByTarget =
            new Dictionary<UserDefinedFieldTargets, IReadOnlyList<WcfUserDefinedField>>();

        //---------------------------------------------------------------------------------------------
        public IReadOnlyList<WcfUserDefinedField> GetUserDefinedFieldCache(UserDefinedFieldTargets target)
        {
            lock (mLock)
            {
                return mFieldsByTarget.TryGetValue(target, out IReadOnlyList<WcfUserDefinedField> fields)
                    ? fields
                    : Array.Empty<WcfUserDefinedField>();
            }
        }

        //---------------------------------------------------------------------------------------------
        public void RefreshCache(DbConnection connection)
        {
            var fields = new List<WcfUserDefinedField>();
            using (DbCommand command = DalFactory.GetDbCommand("SELECT ID, Target, Name FROM UserDefinedFields ORDER BY ID", connection))
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    fields.Add(new WcfUserDefinedField
                    {
                        ID = Convert.ToInt32(reader.GetValue(0)),
                        Target = reader.IsDBNull(1) ? default : (UserDefinedFieldTargets)Convert.ToInt32(reader.GetValue(1)),
                        Name = reader.IsDBNull(2) ? null : reader.GetString(2)
                    });
                }
            }

            var fieldsByTarget = fields.GroupBy(f => f.Target)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<WcfUserDefinedField>)g.ToList().AsReadOnly());
            lock (mLock)
            {
                mFieldsByTarget = fieldsByTarget;
            }
        }
    }
}
