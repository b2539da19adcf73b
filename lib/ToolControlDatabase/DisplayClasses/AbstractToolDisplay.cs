using Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>The base of the tool lines the screens show: a tool with its part number and pocket.</summary>
    public abstract class AbstractToolDisplay : NotifyPropertyChangedBase
    {
        /// <summary>The tool record (changes to it go out with the tool's next update).</summary>
        public WcfTool ToolInfo { get; }
        public WcfMasterTool MasterTool { get; }
        /// <summary>The pocket the tool is trained in, or null.</summary>
        public WcfPocket PocketInfo { get; }

        public int Id => ToolInfo.ID;

        /// <summary>The drawer of the tool's pocket, or null.</summary>
        public int? Drawer => PocketInfo?.Drawer;

        /// <summary>"Part number: description".</summary>
        public string DisplayName => $"{MasterTool?.PartNumber}: {MasterTool?.Description}";

        //---------------------------------------------------------------------------------------------
        protected AbstractToolDisplay(WcfTool toolInfo, WcfMasterTool masterTool, WcfPocket pocketInfo)
        {
            ToolInfo = toolInfo;
            MasterTool = masterTool;
            PocketInfo = pocketInfo;
        }
    }
}
