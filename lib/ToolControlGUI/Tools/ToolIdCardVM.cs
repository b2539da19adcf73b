using Common;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools
{
    /// <summary>The ID card of a tool on the screen: its part number and description, and a line about the tool itself.</summary>
    public class ToolIdCardVM : NotifyPropertyChangedBase
    {
        private WcfMasterTool mMasterTool;
        private string mCustomInfo;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the card is shown on.</param>
        public ToolIdCardVM(IDisplayManagerInfo info)
        {
            Info = info;
        }

        /// <summary>The display the card is shown on.</summary>
        public IDisplayManagerInfo Info { get; }

        /// <summary>The part number shown, or null.</summary>
        public WcfMasterTool MasterTool => mMasterTool;

        public bool IsEmpty => mMasterTool == null;

        public string PartNumber => mMasterTool?.PartNumber ?? string.Empty;

        public string Description => mMasterTool?.Description ?? string.Empty;

        /// <summary>What the card says about the tool itself (e.g. its home location, its serial number).</summary>
        public string CustomInfo => mCustomInfo ?? string.Empty;

        //---------------------------------------------------------------------------------------------
        /// <summary>Shows the part number (null: nothing) with the line about the tool.</summary>
        public void ChangeSelection(WcfMasterTool masterTool, string customInfo)
        {
            mMasterTool = masterTool;
            mCustomInfo = customInfo;
            OnPropertyChanged(string.Empty);
        }
    }
}
