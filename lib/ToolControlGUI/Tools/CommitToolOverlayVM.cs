using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// The tool overlay: one tool (read by its ID) or the tools of a list (starting at the list's
    /// current one, with Previous / Next), changed through a <see cref="ToolChangeVM"/>. Finish saves
    /// the changes of every tool changed; Cancel (or any other end) takes them back.
    /// </summary>
    public class CommitToolOverlayVM : AbstractStandardDeviceOverlayVM
    {
        private readonly WcfEmployee mEmployee;
        private readonly int? mToolId;
        private readonly ICollectionView mTools;
        private readonly bool mDeviceStatusOnly;
        private readonly List<ToolDisplay> mEdited = new List<ToolDisplay>();
        private ToolDisplayCache mCache;
        private bool mSaved;

        //---------------------------------------------------------------------------------------------
        /// <summary>The overlay on one tool, read by its ID (null: the overlay says it was not found).</summary>
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="employee">Who changes the tool.</param>
        /// <param name="toolId">The tool.</param>
        /// <param name="specialUserCommandsExpected">Whether the tool change screen shows its special commands (e.g. training).</param>
        /// <param name="deviceStatusOnly">Whether the tool is the device itself, of which only the statuses change.</param>
        /// <param name="toolChangeVM">The tool change screen to use; null for the standard one.</param>
        public CommitToolOverlayVM(IDisplayManagerInfo info, WcfEmployee employee, int? toolId, bool specialUserCommandsExpected = false,
            bool deviceStatusOnly = false, ToolChangeVM toolChangeVM = null)
            : this(info, employee, specialUserCommandsExpected, deviceStatusOnly, toolChangeVM)
        {
            mToolId = toolId;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The overlay on the tools of a list, starting at its current one.</summary>
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="employee">Who changes the tools.</param>
        /// <param name="tools">The list's view of its tools.</param>
        /// <param name="specialUserCommandsExpected">Whether the tool change screen shows its special commands (e.g. training).</param>
        /// <param name="deviceStatusOnly">Whether only statuses change.</param>
        /// <param name="toolChangeVM">The tool change screen to use; null for the standard one.</param>
        public CommitToolOverlayVM(IDisplayManagerInfo info, WcfEmployee employee, ICollectionView tools, bool specialUserCommandsExpected = false,
            bool deviceStatusOnly = false, ToolChangeVM toolChangeVM = null)
            : this(info, employee, specialUserCommandsExpected, deviceStatusOnly, toolChangeVM)
        {
            mTools = tools;
        }

        //---------------------------------------------------------------------------------------------
        private CommitToolOverlayVM(IDisplayManagerInfo info, WcfEmployee employee, bool specialUserCommandsExpected, bool deviceStatusOnly,
            ToolChangeVM toolChangeVM)
            : base($"{GUIStrings.Editing}: {GUIStrings.Tool}", info)
        {
            mEmployee = employee;
            mDeviceStatusOnly = deviceStatusOnly;
            SpecialUserCommandsExpected = specialUserCommandsExpected;
            ToolChange = toolChangeVM ?? new ToolChangeVM(info, employee);
            PreviousCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.ToolList_EditInstance, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => mTools != null && !IsFinished && mTools.CurrentPosition > 0,
                ExecuteDelegate = x => Move(false)
            };
            NextCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.ToolList_EditInstance, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => mTools != null && !IsFinished && !IsLast(),
                ExecuteDelegate = x => Move(true)
            };
        }

        /// <summary>The tool change screen.</summary>
        public ToolChangeVM ToolChange { get; }

        /// <summary>Whether the tool change screen shows its special commands.</summary>
        public bool SpecialUserCommandsExpected { get; }

        /// <summary>Whether the overlay goes through a list of tools.</summary>
        public bool IsList => mTools != null;

        public ICommand PreviousCommand { get; }

        public ICommand NextCommand { get; }

        /// <summary>Whether a tool was changed and not saved.</summary>
        public override bool IsChanged
        {
            get => mEdited.Any(t => t.IsChanged);
            set => base.IsChanged = value;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads the tool (or takes the list's current one) and shows it.</summary>
        public override void Activate()
        {
            base.Activate();
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.ToolList_EditInstance, Info, () =>
            {
                ToolDisplay tool = DisplayDbReader.Read(Info, connection =>
                {
                    mCache = new ToolDisplayCache(connection, Info.UserDefinedFieldCache);
                    return mToolId.HasValue ? new ToolDisplayGetter(connection, mCache, Info.UserDefinedFieldCache).GetByPrimaryKey(mToolId.Value) : null;
                });
                if (mTools != null)
                {
                    tool = ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() => mTools.CurrentItem as ToolDisplay);
                }
                if (tool == null)
                {
                    Log.Write(Log.Type.Warning, $"Tool overlay: tool {mToolId} not found");
                    new MessageOverlayVM(GUIStrings.ItemNotFound, Info, null, 5).Launch();
                    HardCancel(OverlayFinishTypes.FinishedFailure);
                    return;
                }
                Show(tool);
            });
        }

        //---------------------------------------------------------------------------------------------
        protected override bool FinishCommandCanExecute()
        {
            return ToolChange.SelectedToolDisplay != null;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Saves the changes of every tool changed, then closes.</summary>
        protected override void FinishCommandExecute()
        {
            List<ToolDisplay> changed = mEdited.Where(t => t.IsChanged).ToList();
            if (changed.Count > 0)
            {
                DateTime timeStamp = DateTime.UtcNow;
                int deviceLocationId = Info.EventInfo?.DeviceLocationId ?? changed[0].ToolInfo.DeviceLocationID;
                foreach (IGrouping<int, ToolDisplay> held in changed.GroupBy(t => t.ToolInfo.DeviceLocationID))
                {
                    ToolChangeUpdaterFactory.ExecuteUpdater(Info, held.Select(t => t.WcfUpdate(timeStamp, Info.CurrentEmployee ?? mEmployee)).ToList(),
                        held.Key, deviceLocationId);
                }
                Log.Write($"Tool overlay saved changes of tools {string.Join(", ", changed.Select(t => t.Id))}");
            }
            mSaved = true;
            base.FinishCommandExecute();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Takes back the changes not saved.</summary>
        protected override void OnFinished()
        {
            if (!mSaved)
            {
                foreach (ToolDisplay tool in mEdited.Where(t => t.IsChanged))
                {
                    Log.Write($"Tool overlay closed without saving; changes of tool {tool.Id} taken back");
                    tool.UndoStatusChanges();
                    if (tool.CanCancelIssue())
                    {
                        tool.IssueCancel(0);
                    }
                    if (tool.CanCancelReturn())
                    {
                        tool.ReturnCancel(0);
                    }
                    tool.NewPocketId = null;
                }
            }
            base.OnFinished();
        }

        //---------------------------------------------------------------------------------------------
        private void Show(ToolDisplay tool)
        {
            if (!mEdited.Contains(tool))
            {
                mEdited.Add(tool);
            }
            ToolChange.ChangeTool(tool, mCache, mDeviceStatusOnly);
            UserInstructions = $"{GUIStrings.Editing}: {tool.ToolDescriptionString}";
            OnPropertyChanged(nameof(IsChanged));
        }

        //---------------------------------------------------------------------------------------------
        private bool IsLast()
        {
            int count = mTools.Cast<object>().Count();
            return mTools.CurrentPosition >= count - 1;
        }

        //---------------------------------------------------------------------------------------------
        private void Move(bool forward)
        {
            ToolDisplay tool = ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
            {
                if (forward)
                {
                    mTools.MoveCurrentToNext();
                }
                else
                {
                    mTools.MoveCurrentToPrevious();
                }
                return mTools.CurrentItem as ToolDisplay;
            });
            if (tool != null)
            {
                Show(tool);
            }
        }
    }
}
