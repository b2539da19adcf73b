using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.PersonalTools
{
    /// <summary>
    /// The body of the personal tools editor of an employee: it lists the employee's personal
    /// tools (those deleted go to the service) and makes a new one from a part number and a
    /// description. Finish hands the new tool to the callback (when there is one and it was
    /// filled in); Cancel hands it null.
    /// </summary>
    public class PersonalToolsEditorVM : NotifyPropertyChangedBase, IStandardOverlayContent
    {
        private readonly IDisplayManagerInfo mInfo;
        private readonly int mEmployeeId;
        private Action<WcfPersonalTool> mCallback;
        private string mPartNumber = string.Empty;
        private string mDescription = string.Empty;
        private WcfPersonalTool mSelectedPersonalTool;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the editor is shown on.</param>
        /// <param name="employeeId">The employee whose personal tools are edited.</param>
        /// <param name="employeeName">The employee's name, for the heading.</param>
        /// <param name="statusTypes">The status types, offered as the condition of a new tool.</param>
        /// <param name="callback">Gets the new personal tool (null when none was made); null when the editor makes none.</param>
        public PersonalToolsEditorVM(IDisplayManagerInfo info, int employeeId, string employeeName, List<WcfStatusType> statusTypes,
            Action<WcfPersonalTool> callback)
        {
            mInfo = info;
            mEmployeeId = employeeId;
            EmployeeName = employeeName;
            StatusTypes = statusTypes ?? new List<WcfStatusType>();
            mCallback = callback;
            PersonalTools = new ObservableCollection<WcfPersonalTool>();
            DeleteCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.DeletePersonalTools_DeleteTools)
            {
                CanExecuteDelegate = x => mSelectedPersonalTool != null,
                ExecuteDelegate = x => DeleteSelected()
            };
        }

        public string EmployeeName { get; }

        /// <summary>The status types offered as the condition of a new tool.</summary>
        public IReadOnlyList<WcfStatusType> StatusTypes { get; }

        /// <summary>The employee's personal tools, as the service gave them.</summary>
        public ObservableCollection<WcfPersonalTool> PersonalTools { get; }

        /// <summary>The personal tool picked in the list (bound two-way).</summary>
        public WcfPersonalTool SelectedPersonalTool
        {
            get => mSelectedPersonalTool;
            set
            {
                mSelectedPersonalTool = value;
                OnPropertyChanged(nameof(SelectedPersonalTool));
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        /// <summary>Whether the editor makes a new personal tool.</summary>
        public bool CreatesPersonalTool => mCallback != null;

        /// <summary>The part number of the new tool (bound two-way).</summary>
        public string PartNumber
        {
            get => mPartNumber;
            set
            {
                mPartNumber = value ?? string.Empty;
                OnPropertyChanged(nameof(PartNumber));
            }
        }

        /// <summary>The description of the new tool (bound two-way).</summary>
        public string Description
        {
            get => mDescription;
            set
            {
                mDescription = value ?? string.Empty;
                OnPropertyChanged(nameof(Description));
            }
        }

        /// <summary>Deletes the personal tool picked.</summary>
        public ICommand DeleteCommand { get; }

        public bool CanFinish => !CreatesPersonalTool || !string.IsNullOrWhiteSpace(mPartNumber);

        public bool CanCancel => true;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The editor of the employee's personal tools, with the tools the service holds for them;
        /// null when the display has no service or the service gives none.
        /// </summary>
        public static PersonalToolsEditorVM LoadDataFromService(IDisplayManagerInfo info, int employeeId)
        {
            if (!(info?.ServiceInterface is IDropOffDeviceService service))
            {
                Log.Write(Log.Type.Warning, "No service for personal tools");
                return null;
            }
            List<WcfPersonalTool> tools = service.GetPersonalToolDropOffCandidatesList(employeeId)?.ToList();
            if (tools == null || tools.Count == 0)
            {
                return null;
            }
            List<WcfStatusType> statusTypes = DisplayDbReader.Read(info, connection =>
                new ToolDisplayCache(connection, info.UserDefinedFieldCache).StatusTypes.ToList()) ?? new List<WcfStatusType>();
            string name = DisplayDbReader.Read(info, connection => new ToolControlDatabase.Update.EmployeeDb(connection, false).GetById(employeeId))?.DisplayName
                ?? employeeId.ToString();
            var editor = new PersonalToolsEditorVM(info, employeeId, name, statusTypes, null);
            tools.ForEach(editor.PersonalTools.Add);
            return editor;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Shows the editor in a standard overlay and returns the overlay.</summary>
        public StandardOverlayVM LaunchInOverlay()
        {
            var overlay = new StandardOverlayVM(mInfo, $"{GUIStrings.Editing}: {GUIStrings.PersonalTool} ({EmployeeName})", this);
            overlay.Launch();
            return overlay;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Hands the new personal tool to the callback (the employee's, not saved yet).</summary>
        public bool FinishRequest()
        {
            Action<WcfPersonalTool> callback = mCallback;
            mCallback = null;
            if (callback != null)
            {
                var personalTool = new WcfPersonalTool { PartNumber = mPartNumber.Trim(), Description = mDescription.Trim() };
                Log.Write($"New personal tool {personalTool.PartNumber} for employee {mEmployeeId}");
                callback(personalTool);
            }
            return true;
        }

        //---------------------------------------------------------------------------------------------
        public bool CancelRequest()
        {
            Action<WcfPersonalTool> callback = mCallback;
            mCallback = null;
            callback?.Invoke(null);
            return true;
        }

        //---------------------------------------------------------------------------------------------
        private void DeleteSelected()
        {
            WcfPersonalTool tool = mSelectedPersonalTool;
            new PersonalToolGuiUpdater(new List<WcfPersonalTool> { tool }).SendUpdateToService(mInfo);
            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() => PersonalTools.Remove(tool));
            SelectedPersonalTool = null;
        }
    }
}
