using Common;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.DisplayClasses
{
    /// <summary>
    /// One drawer as the toolbox display shows it: open or closed, scan state, training, and the
    /// conditions of the tools in its pockets, for everyone and for the logged-in employee. The
    /// tool conditions and training come from DrawerDataDb.RefreshDrawerStates; a changed drawer is
    /// shown again by <see cref="Refresh"/>.
    /// </summary>
    public class DrawerStateDisplay : NotifyPropertyChangedBase
    {
        /// <summary>The drawer number, 1 based.</summary>
        public int Id { get; }
        /// <summary>The drawer's height in the display, from its position in the calibration.</summary>
        public int Height { get; }

        public bool IsOpen { get; set; }
        /// <summary>True until a scan of the drawer goes bad; a new drawer starts good.</summary>
        public bool IsGoodScan { get; set; } = true;
        /// <summary>The detection of the drawer is waiting for the user to confirm or verify returns.</summary>
        public bool HasPendingVerifyOrConfirm { get; set; }
        /// <summary>The log of an incomplete scan, held until no one is logged in.</summary>
        public WcfEventLog PendingIncompleteScanEventLog { get; set; }

        /// <summary>Camera regions and pocket signatures are both trained.</summary>
        public bool IsTrained { get; internal set; }
        public bool HasIssuedTools { get; internal set; }
        public bool HasIssuedToolsManagedOutOfBox { get; internal set; }
        public bool HasNeedsVerifyOrConfirmTools { get; internal set; }
        public bool HasAlertedTool { get; internal set; }

        /// <summary>An employee is logged in; the Employee… conditions mean nothing otherwise.</summary>
        public bool EmployeeIsValid { get; internal set; }
        public bool EmployeeHasIssuedTools { get; internal set; }
        public bool EmployeeHasIssuedToolsManagedOutOfBox { get; internal set; }
        public bool EmployeeHasNeedsVerifyOrConfirmTools { get; internal set; }
        public bool EmployeeHasAlertedTool { get; internal set; }

        /// <summary>The drawer puts the device in the bad drawer state: its last scan was bad.</summary>
        public bool GeneratesBadDrawerStateStatus => !IsGoodScan;

        //---------------------------------------------------------------------------------------------
        public DrawerStateDisplay(int id, int height)
        {
            Id = id;
            Height = height;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Shows every property again.</summary>
        public void Refresh()
        {
            OnPropertyChanged(string.Empty);
        }
    }
}
