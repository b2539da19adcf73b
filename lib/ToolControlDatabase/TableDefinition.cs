namespace ToolControlDatabase
{
    /// <summary>
    /// One table of the device database: its name and its column definitions in SQLite syntax, e.g.
    /// <c>"Id INTEGER PRIMARY KEY"</c>, <c>"Name TEXT NOT NULL DEFAULT ''"</c>. The first word of a
    /// column definition is the column's name.
    /// </summary>
    internal sealed class TableDefinition
    {
        public string Name { get; }
        public string[] Columns { get; }

        //---------------------------------------------------------------------------------------------
        public TableDefinition(string name, params string[] columns)
        {
            Name = name;
            Columns = columns;
        }
    }
}
