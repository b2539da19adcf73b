using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.Update
{
    /// <summary>
    /// Writes kit members. A tool is a member of at most one kit, so a member row is keyed by the
    /// child tool's ID (its Id and ChildId are the same). Works on the caller's open connection and
    /// leaves it open.
    /// </summary>
    public class ToolsParentChildDb
    {
        internal const string SELECT_PARENT_CHILD =
            "SELECT pc.ID, pc.ParentID, pc.ChildID, pc.TopParentID, pc.LocationGenericsID FROM ToolsParentChild pc";

        private readonly DbConnection mConnection;

        //---------------------------------------------------------------------------------------------
        public ToolsParentChildDb(DbConnection connection)
        {
            mConnection = connection;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the member, or replaces the row of the same child; the row is keyed (and its Id set) by the child tool's ID.</summary>
        public void Add(WcfToolsParentChild parentChild)
        {
            int childId = parentChild.ChildId ?? parentChild.Id;
            parentChild.Id = childId;
            parentChild.ChildId = childId;
            DeviceDbSql.Execute(mConnection,
                @"INSERT OR REPLACE INTO ToolsParentChild (ID, ParentID, ChildID, TopParentID, LocationGenericsID)
                  VALUES (@id, @parentId, @childId, @topParentId, @locationGenericsId)",
                ("@id", SqlDbType.Int, childId),
                ("@parentId", SqlDbType.Int, parentChild.ParentId),
                ("@childId", SqlDbType.Int, childId),
                ("@topParentId", SqlDbType.Int, parentChild.TopParentId ?? parentChild.ParentId),
                ("@locationGenericsId", SqlDbType.Int, parentChild.LocationGenericsId));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Removes the members of kits that are deactivated tools.</summary>
        public void DeleteAllWithParentsAssignedToDeactivatedTools()
        {
            DeviceDbSql.Execute(mConnection, "DELETE FROM ToolsParentChild WHERE ParentID IN (SELECT ID FROM Tools WHERE Deactivated = 1)");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Sets the top parent of every member to the outermost kit of its chain (a loop stops at the member's own parent).</summary>
        public void RefreshAllTopParentIds()
        {
            List<WcfToolsParentChild> rows = DeviceDbSql.Query(mConnection, SELECT_PARENT_CHILD, Read);
            Dictionary<int, int> parentOfChild = rows.Where(r => r.ChildId.HasValue)
                                                     .GroupBy(r => r.ChildId.Value)
                                                     .ToDictionary(g => g.Key, g => g.First().ParentId);
            foreach (WcfToolsParentChild row in rows)
            {
                int top = row.ParentId;
                var seen = new HashSet<int> { top };
                while (parentOfChild.TryGetValue(top, out int next) && seen.Add(next))
                {
                    top = next;
                }
                if (row.TopParentId != top)
                {
                    DeviceDbSql.Execute(mConnection, "UPDATE ToolsParentChild SET TopParentID = @top WHERE ID = @id",
                        ("@top", SqlDbType.Int, top), ("@id", SqlDbType.Int, row.Id));
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Replaces the members of the kit with the given ones.</summary>
        internal void ReplaceForParent(int parentId, IEnumerable<WcfToolsParentChild> members)
        {
            DeviceDbSql.Execute(mConnection, "DELETE FROM ToolsParentChild WHERE ParentID = @parentId", ("@parentId", SqlDbType.Int, parentId));
            foreach (WcfToolsParentChild member in members.Where(m => (m.ChildId ?? m.Id) > 0))
            {
                member.ParentId = parentId;
                Add(member);
            }
        }

        //---------------------------------------------------------------------------------------------
        internal static WcfToolsParentChild Read(DbDataReader reader)
        {
            return new WcfToolsParentChild
            {
                Id = DeviceDbSql.GetInt(reader, "ID"),
                ParentId = DeviceDbSql.GetInt(reader, "ParentID"),
                ChildId = DeviceDbSql.GetNullableInt(reader, "ChildID"),
                TopParentId = DeviceDbSql.GetNullableInt(reader, "TopParentID"),
                LocationGenericsId = DeviceDbSql.GetNullableInt(reader, "LocationGenericsID"),
            };
        }
    }
}
