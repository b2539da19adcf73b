using System.Collections.Generic;
using System.Data.Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>Keeps the user-defined fields of the database at hand, per target.</summary>
    public interface IUserDefinedFieldCacheProvider
    {
        /// <summary>The user-defined fields of the target as last read, by id; empty when none.</summary>
        IReadOnlyList<WcfUserDefinedField> GetUserDefinedFieldCache(UserDefinedFieldTargets target);

        /// <summary>Reads the user-defined fields again from the database on the (open) connection.</summary>
        void RefreshCache(DbConnection connection);
    }
}
