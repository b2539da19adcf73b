/*
 * Lists the tools that could replace a given pocketed tool and, when one is picked, swaps their
 * statuses, pocket assignment and issue state, then sends both changes to the service. Candidates
 * share the pocketed tool's master tool and this device location, and are neither in a pocket nor
 * in a kit. They are wrapped as selectable screen objects for the picker base class. Activate
 * blocks the screen when the pocketed tool fails a precondition, and Finish adds a success message
 * before handing back to the base class.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows.Media;
using ToolControlDatabase;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlGUI;
using ToolControlGUI.OpticalToolBox;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Images;
using ToolControlGUI.Tools;
using ToolControlSystem;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;
using LocalizedEnums = ToolControlSystem.LocalizedEnums;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class ToolReplacementForPocketVM : AbstractPickToolForPocket<ToolReplacementForPocketVM.ReplacementCandidate>
    {
        /// <summary>
        /// Wraps one candidate tool for the selection list, exposing its id and a multi-line label.
        /// </summary>
        public class ReplacementCandidate : NotifyPropertyChangedBase, IScreenObject, I_IdObject
        {
            private bool mIsSelected = false;

            public string DisplayName
            {
                // Builds one line for each populated detail, in a fixed order, and joins them with
                // newlines. A colour tag is written in hexadecimal, so a tag of 26 shows as 1A.
                // When no detail is present the tool cannot be told apart from others, so the
                // label falls back to a not-unique note plus the tool id.
                get
                {
                    List<string> displayNfoCollection = new List<string>();

                    if (Tool.ToolInfo.ColorTag.HasValue)
                    {
                        displayNfoCollection.Add(string.Format("{0}: {1:X}", LocalizedText.GUIStrings.ColorIdTag, Tool.ToolInfo.ColorTag));
                    }

                    if (!string.IsNullOrEmpty(Tool.IssuedToolDescriptionString))
                    {
                        displayNfoCollection.Add(Tool.IssuedToolDescriptionString);
                    }

                    if (!string.IsNullOrEmpty(Tool.StatusDescriptionString))
                    {
                        displayNfoCollection.Add(Tool.StatusDescriptionString);
                    }

                    if (!string.IsNullOrEmpty(Tool.ToolInfo.CustomerID))
                    {
                        displayNfoCollection.Add(LocalizedText.GUIStrings.CustomerId + ": " + Tool.ToolInfo.CustomerID);
                    }

                    if (!string.IsNullOrEmpty(Tool.ToolInfo.SerialNumber))
                    {
                        displayNfoCollection.Add(LocalizedText.GUIStrings.SerialNumber + ": " + Tool.ToolInfo.SerialNumber);
                    }

                    // User fields are shown only when both their title and their value are set.
                    if (!string.IsNullOrEmpty(Tool.UserDefinedFieldTitle01) && !string.IsNullOrEmpty(Tool.ToolInfo.User01))
                    {
                        displayNfoCollection.Add(Tool.UserDefinedFieldTitle01 + ": " + Tool.ToolInfo.User01);
                    }

                    if (!string.IsNullOrEmpty(Tool.UserDefinedFieldTitle02) && !string.IsNullOrEmpty(Tool.ToolInfo.User02))
                    {
                        displayNfoCollection.Add(Tool.UserDefinedFieldTitle02 + ": " + Tool.ToolInfo.User02);
                    }

                    if (displayNfoCollection.Count == 0)
                    {
                        displayNfoCollection.Add(LocalizedText.GUIStrings.NotUnique);
                        displayNfoCollection.Add(string.Format("{0}: {1}", LocalizedText.GUIStrings.ToolID, Tool.Id));
                    }

                    return string.Join(Environment.NewLine, displayNfoCollection);
                }
            }

            public int Id
            {
                get { return Tool.Id; }
            }

            public ToolDisplay Tool { get; }

            public ReplacementCandidate(ToolDisplay tool)
            {
                Tool = tool;
            }

            public bool IsSelected
            {
                get { return mIsSelected; }
                set
                {
                    mIsSelected = value;
                    // Raising the change lets bindings see the new selection.
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        private readonly ToolDisplay mToolInPocket;


        public ToolReplacementForPocketVM(IDeviceInfo info, ToolDisplay toolInPocket, Action<bool> callback)
            : base(GetReplacementCandidates(toolInPocket.MasterTool.Id, info),
                   GetDrawerImage(toolInPocket.PocketInfo.Drawer, info.Device.SerialNumber),
                   info, LocalizedText.GUIStrings.Select + ": " + LocalizedText.GUIStrings.ToolReplacement +
                         " (" + toolInPocket.MasterTool.PartNumber + ")",
                   LocalizedText.GUIStrings.Cancel, toolInPocket.PocketInfo.ID, callback, false)
        {
            // The pocketed tool is reloaded by primary key rather than used as passed, so the
            // checks and the swap work on the stored record. mInfo is usable here because the base
            // constructor has already run.
            using (DbConnection db = DalFactory.GetDbConnection(info.DbConnectionString))
            {
                db.Open();
                mToolInPocket = new ToolDisplayGetter(db, mInfo.UserDefinedFieldCache).GetByPrimaryKey(toolInPocket.Id);
            }
        }

        public override void Activate()
        {
            string fail = null;
            // Checks run in order and the first failing one sets the message: a non-durable issue
            // behaviour, then a tool id below 100000 (reported as awaiting synchronization), then
            // any status still needing confirmation.
            if (!IssueBehaviorHelper.IsDurable(mToolInPocket.MasterTool.IssueBehavior))
            {
                fail = string.Format("{0} ({1})", LocalizedText.GUIStrings.NotSupported, mToolInPocket.MasterTool.IssueBehavior);
            }
            else if (mToolInPocket.Id < 100000)
            {
                fail = LocalizedText.GUIStrings.Waiting + " - " + LocalizedText.GUIStrings.Synchronization;
            }
            else if (mToolInPocket.ToolStatusesCollection.Any(s => s.ToolStatus.StatusID == (byte)ToolStatuses.NeedsConfirm))
            {
                fail = LocalizedEnums.EnumStrings.ToolStatuses_NeedsConfirm;
            }

            // On failure the error is logged and shown and the screen finishes unsuccessfully.
            // base.Activate is skipped, so no choice is offered.
            if (fail != null)
            {
                Log.Write(Log.Type.Error, "Cancelling - " + fail);
                new MessageOverlayVM(LocalizedText.GUIStrings.Failed + ": " + LocalizedText.GUIStrings.ToolReplacement +
                    Environment.NewLine + fail, mInfo).Launch();
                Finish(false);
                return;
            }

            base.Activate();
        }

        /// <summary>
        /// Static because its result is passed to the base constructor before this instance exists.
        /// Each call opens and disposes its own connection.
        /// </summary>
        private static List<ReplacementCandidate> GetReplacementCandidates(int masterToolId, IDeviceInfo deviceInfo)
        {
            using (DbConnection db = DalFactory.GetDbConnection(deviceInfo.DbConnectionString))
            {
                db.Open();
                return new ToolDisplayGetter(db, deviceInfo.UserDefinedFieldCache).FilterByMasterToolIdAndLocationId(masterToolId, deviceInfo.DeviceLocation.Id, false)
                    .Where(td => td.PocketInfo == null && td.KitParent == null)
                    .Select(td => new ReplacementCandidate(td)).ToList();
            }
        }

        private static ImageSource GetDrawerImage(int drawerNumber, string serialNumber)
        {
            return new TrainedDrawerImageGetter(drawerNumber, serialNumber).ImageSource;
        }

        protected override void SelectItemCommandExecute(ReplacementCandidate selectedChoice)
        {
            ReplaceTool(selectedChoice.Tool);
            Finish(true);
        }

        /// <summary>
        /// The replacement takes over the pocket, and the old tool's new pocket id is set to -1. If
        /// the old tool was issued, the replacement is issued too unless it already was. Otherwise
        /// the old tool is issued and an issued replacement is returned. Both updates share one UTC
        /// timestamp and are sent together, with the old tool's device location and this device's
        /// location.
        /// </summary>
        private void ReplaceTool(ToolDisplay replacementTool)
        {
            mToolInPocket.SwapStatus(replacementTool, ToolStatuses.ToolReplacement);
            replacementTool.NewPocketId = mToolInPocket.PocketInfo.ID;
            mToolInPocket.NewPocketId = -1;
            if (mToolInPocket.IsIssued)
            {
                if (!replacementTool.IsIssued)
                {
                    replacementTool.IssueOne(mInfo.SessionEmployee, mInfo.EventInfo, true);
                }
            }
            else
            {
                mToolInPocket.IssueOne(mInfo.SessionEmployee, mInfo.EventInfo, true);
                if (replacementTool.IsIssued)
                {
                    replacementTool.Return(true);
                }
            }

            DateTime timeStamp = DateTime.UtcNow;
            List<WcfToolChangeUpdate> toolChanges = new List<WcfToolChangeUpdate>
            {
                mToolInPocket.WcfUpdate(timeStamp, mInfo.CurrentEmployee),
                replacementTool.WcfUpdate(timeStamp, mInfo.CurrentEmployee)
            };
            ToolChangeUpdaterFactory.ExecuteUpdater(mInfo, toolChanges, mToolInPocket.ToolInfo.DeviceLocationID, mInfo.DeviceLocation.Id);
        }

        protected override void Finish(bool successfulFinish)
        {
            // A cancelled or failed finish shows nothing here.
            if (successfulFinish)
            {
                new MessageOverlayVM(LocalizedText.GUIStrings.ToolReplacement + ": " + LocalizedText.GUIStrings.Success, mInfo).Launch();
            }

            base.Finish(successfulFinish);
        }
    }
}
