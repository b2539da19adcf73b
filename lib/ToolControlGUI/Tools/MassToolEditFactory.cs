namespace ToolControlGUI.Tools
{
    /// <summary>Makes the updater that carries out an edit of many tools.</summary>
    public static class MassToolEditFactory
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The updater of the edit, for the tools held at the location.</summary>
        public static MassToolEditUpdater GetMassToolEditUpdater(MassToolEditInfo editOperation, IDisplayManagerInfo info, int locationId)
        {
            return new MassToolEditUpdater(editOperation, info, locationId);
        }
    }
}
