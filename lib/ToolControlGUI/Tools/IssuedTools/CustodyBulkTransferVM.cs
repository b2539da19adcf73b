using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools.IssuedTools
{
    /// <summary>
    /// Hands the custody of issued tools from one employee to another: the tools issued to the
    /// first employee at the location are listed; Finish takes them back from that employee and
    /// issues them to the new one, saved in one go.
    /// </summary>
    public class CustodyBulkTransferVM : AbstractStandardDeviceOverlayVM
    {
        private readonly int mLocationId;
        private List<ToolDisplay> mTools;
        private WcfEmployee mFromEmployee;
        private WcfEmployee mToEmployee;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the transfer is made on.</param>
        /// <param name="tools">The tools transferred; null until <see cref="TransferCustody"/> names them.</param>
        /// <param name="toEmployee">Who receives the tools; null: the display's current employee.</param>
        /// <param name="locationId">The location of the tools.</param>
        public CustodyBulkTransferVM(IDisplayManagerInfo info, List<ToolDisplay> tools, WcfEmployee toEmployee, int locationId)
            : base(GUIStrings.ToolsIssued, info)
        {
            mTools = tools ?? new List<ToolDisplay>();
            mToEmployee = toEmployee;
            mLocationId = locationId;
        }

        /// <summary>The tools transferred.</summary>
        public IReadOnlyList<ToolDisplay> Tools => mTools;

        /// <summary>Who gives the tools, or null.</summary>
        public WcfEmployee FromEmployee => mFromEmployee;

        /// <summary>Who receives the tools.</summary>
        public WcfEmployee ToEmployee => mToEmployee ?? Info.CurrentEmployee;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Names the transfer of a hot link: the tools issued at the location to the employee it
        /// names go to the employee it names in addition (or, without one, to the display's current employee).
        /// </summary>
        public void TransferCustody(HotLinkNavigationInfo navInfo)
        {
            DisplayDbReader.Run(Info, connection =>
            {
                var employees = new EmployeeDb(connection, false);
                mFromEmployee = employees.GetById(navInfo.Id) ?? new WcfEmployee { Id = navInfo.Id, DisplayName = navInfo.Id.ToString() };
                if (navInfo.AdditionalId != 0)
                {
                    mToEmployee = employees.GetById(navInfo.AdditionalId) ?? mToEmployee;
                }
                mTools = new ToolDisplayGetter(connection, Info.UserDefinedFieldCache).FilterByLocationId(mLocationId)
                    .Where(t => t.IsIssuedForEmployee(mFromEmployee.Id))
                    .ToList();
            });
            UserInstructions = $"{GUIStrings.ToolsIssued}: {mFromEmployee?.DisplayName} → {ToEmployee?.DisplayName}";
            Log.Write($"Custody transfer of {mTools.Count} tools from employee {mFromEmployee?.Id} to {ToEmployee?.Id}");
            OnPropertyChanged(string.Empty);
            ThreadHelper.RefreshCommandCanExecute();
        }

        //---------------------------------------------------------------------------------------------
        protected override bool FinishCommandCanExecute()
        {
            return mTools.Count > 0 && ToEmployee != null && ToEmployee.Id != mFromEmployee?.Id;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Takes each tool back and issues it to the new employee, saved in one go.</summary>
        protected override void FinishCommandExecute()
        {
            DateTime timeStamp = DateTime.UtcNow;
            var updates = new List<WcfToolChangeUpdate>();
            foreach (ToolDisplay tool in mTools)
            {
                tool.Return();
                tool.IssueOne(ToEmployee, Info.EventInfo);
                updates.Add(tool.WcfUpdate(timeStamp, Info.CurrentEmployee));
            }
            int deviceLocationId = Info.EventInfo?.DeviceLocationId ?? mLocationId;
            ToolChangeUpdaterFactory.ExecuteUpdater(Info, updates, mLocationId, deviceLocationId);
            base.FinishCommandExecute();
        }
    }
}
