using System;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.DisplayClasses
{
    /// <summary>A status a tool shows: the status record, its type and who set it.</summary>
    public class ToolStatusDisplay : IToolStatusDisplay
    {
        private readonly Action<ToolStatusDisplay> mChangedCallback;

        public WcfToolStatus ToolStatus { get; }
        public WcfStatusType StatusType { get; }
        /// <summary>Who set the status, or null.</summary>
        public WcfEmployee Employee { get; }
        /// <summary>False once the status was cleared.</summary>
        public bool IsActive { get; private set; }
        /// <summary>True once the status was cleared.</summary>
        public bool IsDeleted => !IsActive;

        //---------------------------------------------------------------------------------------------
        /// <summary>An active status; the callback is told when it changes (is cleared).</summary>
        public ToolStatusDisplay(WcfToolStatus toolStatus, WcfStatusType statusType, WcfEmployee employee, Action<ToolStatusDisplay> changedCallback)
        {
            ToolStatus = toolStatus;
            StatusType = statusType;
            Employee = employee;
            mChangedCallback = changedCallback;
            IsActive = true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Ends the status (the owner of the callback takes the change further).</summary>
        public void Clear()
        {
            if (IsActive)
            {
                IsActive = false;
                mChangedCallback?.Invoke(this);
            }
        }
    }
}
