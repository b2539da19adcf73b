using System;
using System.ComponentModel;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem.DisplayClasses;

namespace ToolControlGUI.Tools.ToolStatus
{
    /// <summary>
    /// A status of a returned tool that the user is asked about: whether to clear it now. Only a
    /// user allowed to clear it can choose to; the choice starts as "clear" for them.
    /// </summary>
    public class ClearStatusPromptDisplay : NotifyPropertyChangedBase, IDisposable
    {
        private bool mClearStatus;

        //---------------------------------------------------------------------------------------------
        public ClearStatusPromptDisplay(ToolDisplay tool, ToolStatusDisplay status, bool hasPermissionToClear)
        {
            Tool = tool;
            Status = status;
            HasPermissionToClear = hasPermissionToClear;
            mClearStatus = hasPermissionToClear;
            Tool.PropertyChanged += OnToolPropertyChanged;
        }

        public ToolDisplay Tool { get; }

        public ToolStatusDisplay Status { get; }

        /// <summary>Whether the user may clear the status.</summary>
        public bool HasPermissionToClear { get; }

        /// <summary>"tool: status".</summary>
        public string DisplayName => $"{Tool.ToolDescriptionString}: {Status.StatusType?.Name}";

        /// <summary>Whether the status is to be cleared (only settable by a user allowed to).</summary>
        public bool ClearStatus
        {
            get => mClearStatus;
            set
            {
                mClearStatus = value && HasPermissionToClear;
                OnPropertyChanged(nameof(ClearStatus));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Clears the status on the tool when so chosen (the change goes out with the tool's update).</summary>
        public void Apply()
        {
            if (mClearStatus && Status.IsActive)
            {
                Log.Write($"Status {Status.StatusType?.Name} of returned tool {Tool.Id} cleared at return");
                Status.Clear();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stops following the tool.</summary>
        public void Dispose()
        {
            Tool.PropertyChanged -= OnToolPropertyChanged;
        }

        //---------------------------------------------------------------------------------------------
        private void OnToolPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(DisplayName));
        }
    }
}
