namespace ToolControlGUI.Tools
{
    /// <summary>
    /// A device screen that shows tools in the device's tool grid: the grid takes its first
    /// column's header from it.
    /// </summary>
    public interface IToolGridDevice
    {
        /// <summary>The header of the grid's first column (the tool's identifying data).</summary>
        string PrimaryHeader { get; }
    }
}
