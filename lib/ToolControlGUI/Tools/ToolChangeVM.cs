using System.Windows.Input;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Update;
using ToolControlGUI.Employees;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools.ToolStatus;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// The body of the tool overlay: the tool chosen (its ID card), its statuses, and issuing it to
    /// the employee or taking it back. The changes are made on the tool line; the overlay saves
    /// them. The employee's permissions at the device are read when a tool is chosen.
    /// </summary>
    public class ToolChangeVM : NotifyPropertyChangedBase
    {
        /// <summary>The display the tool is changed on.</summary>
        protected readonly IDisplayManagerInfo mInfo;

        /// <summary>The permissions of the employee at the device, indexed by <see cref="Permissions"/> (all false until a tool is chosen).</summary>
        protected bool[] mPermissions = ProfileDb.GetDefaultPermissionsArray();

        private readonly WcfEmployee mEmployee;
        private ToolDisplay mSelectedToolDisplay;
        private ToolChangeStatusVM mStatusChange;
        private bool mIsStatusTabSelected;
        private bool mDeviceStatusOnly;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the tool is changed on.</param>
        /// <param name="employee">Who changes the tool (and whom it is issued to).</param>
        /// <param name="keyedlockAvailable">Whether the screen offers the keyed lock of the tool's place.</param>
        /// <param name="lockAvailable">Whether the screen offers the lock of the tool's place.</param>
        /// <param name="confirmationTabAvailable">Whether the screen offers the confirmation tab.</param>
        /// <param name="initiallySelectedStatusTab">Whether the status tab is shown first.</param>
        public ToolChangeVM(IDisplayManagerInfo info, WcfEmployee employee, bool keyedlockAvailable = false, bool lockAvailable = false,
            bool confirmationTabAvailable = false, bool initiallySelectedStatusTab = true)
        {
            mInfo = info;
            mEmployee = employee;
            KeyedLockAvailable = keyedlockAvailable;
            LockAvailable = lockAvailable;
            ConfirmationTabAvailable = confirmationTabAvailable;
            mIsStatusTabSelected = initiallySelectedStatusTab;
            IdCard = new ToolIdCardVM(info);

            IssueCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.ToolList_EditInstance)
            {
                CanExecuteDelegate = x => CanIssue,
                ExecuteDelegate = x => mSelectedToolDisplay.IssueOne(mEmployee, mInfo.EventInfo)
            };
            ReturnCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.ToolList_EditInstance)
            {
                CanExecuteDelegate = x => CanReturn,
                ExecuteDelegate = x => mSelectedToolDisplay.Return()
            };
        }

        public bool KeyedLockAvailable { get; }

        public bool LockAvailable { get; }

        public bool ConfirmationTabAvailable { get; }

        /// <summary>The tool chosen, or null.</summary>
        public ToolDisplay SelectedToolDisplay => mSelectedToolDisplay;

        /// <summary>The ID card of the tool chosen.</summary>
        public ToolIdCardVM IdCard { get; }

        /// <summary>The status editor of the tool chosen (null until a tool is chosen).</summary>
        public ToolChangeStatusVM StatusChange
        {
            get => mStatusChange;
            private set
            {
                mStatusChange = value;
                OnPropertyChanged(nameof(StatusChange));
            }
        }

        /// <summary>Whether the status tab is shown (bound two-way by the view).</summary>
        public bool IsStatusTabSelected
        {
            get => mIsStatusTabSelected;
            set
            {
                mIsStatusTabSelected = value;
                OnPropertyChanged(nameof(IsStatusTabSelected));
            }
        }

        /// <summary>Issues the tool chosen to the employee.</summary>
        public ICommand IssueCommand { get; }

        /// <summary>Takes the tool chosen back.</summary>
        public ICommand ReturnCommand { get; }

        /// <summary>Whether the tool chosen was changed.</summary>
        public bool IsChanged => mSelectedToolDisplay?.IsChanged == true;

        private bool HasEmployee => mEmployee != null && mEmployee.Id != EmployeeDefaults.EmployeeLocked.Id;

        private bool CanIssue => mSelectedToolDisplay != null && !mDeviceStatusOnly && HasEmployee && !mSelectedToolDisplay.IsIssued
                                 && !mSelectedToolDisplay.IsInKit;

        private bool CanReturn => mSelectedToolDisplay != null && !mDeviceStatusOnly && mSelectedToolDisplay.IsIssued;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Chooses the tool (null: none) with the look-ups of the tool lines; for the device's own
        /// tool only its statuses can be changed.
        /// </summary>
        public void ChangeTool(ToolDisplay tool, ToolDisplayCache cache, bool deviceStatusOnly = false)
        {
            mSelectedToolDisplay = tool;
            mDeviceStatusOnly = deviceStatusOnly;
            if (tool != null && HasEmployee)
            {
                int locationId = mInfo.EventInfo?.DeviceLocationId ?? tool.ToolInfo.DeviceLocationID;
                mPermissions = DisplayDbReader.Read(mInfo, connection =>
                    new ProfileDb(connection, false).GetEmployeeCombinedPermissions(mEmployee.Id, locationId)) ?? mPermissions;
            }
            IdCard.ChangeSelection(tool?.MasterTool, tool == null ? null : $"{tool.PrimaryGridData}\n{tool.IssuedToolDescriptionString}".Trim());
            if (tool != null)
            {
                var statusChange = new ToolChangeStatusVM(mInfo, cache);
                statusChange.ChangeTool(tool, mPermissions);
                statusChange.CreateViews();
                StatusChange = statusChange;
            }
            else
            {
                StatusChange = null;
            }
            if (deviceStatusOnly)
            {
                IsStatusTabSelected = true;
            }
            Log.Write($"Tool change screen on tool {tool?.Id.ToString() ?? "(none)"} for employee {mEmployee?.Id}");
            OnPropertyChanged(nameof(SelectedToolDisplay));
            OnPropertyChanged(nameof(IsChanged));
            ThreadHelper.RefreshCommandCanExecute();
        }
    }
}
