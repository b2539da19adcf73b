/*
 * Groups the regular and personal tools received into one compartment into a single display row,
 * pairing each in-process record with its tool. The constructor builds the description text once
 * from both lists. The two getters return only the tool half of each pair. GetReceiptDetailsList
 * turns every pair into a drop-off display tagged with the compartment and the in-process record's
 * id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI;
using ToolControlGUI.PersonalTools;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.ToolKiosk.ToolReceive
{
    /// <summary>
    /// Display for Compartment issue receipt
    /// </summary>
    public class CompartmentToolDisplay : IToolDisplay<IToolStatusDisplay>
    {
        #region Privates
        /// <summary>
        /// Kept by reference as passed, so later changes by the caller show up in the getters but
        /// not in ToolDescriptionString.
        /// </summary>
        private readonly List<(WcfToolInProcess, WcfToolDisplay)> mTools;
        private readonly List<(WcfToolInProcess, WcfPersonalTool)> mPersonalTools;
        #endregion

        #region Publics
        /// <summary>
        /// The compartment this grouping of tools is located in
        /// </summary>
        public int Compartment { get; }

        ///<inheritdoc/>
        public ReadOnlyObservableCollection<IToolStatusDisplay> ToolStatusesCollection => new ReadOnlyObservableCollection<IToolStatusDisplay>(new ObservableCollectionRange<IToolStatusDisplay>());

        ///<inheritdoc/>
        public string PrimaryGridData => Compartment.ToString();

        ///<inheritdoc/>
        public string ToolDescriptionString { get; }

        ///<inheritdoc/>
        public string IssuedToolDescriptionString => null;

        ///<inheritdoc/>
        public bool IsPersonalTool => false;

        ///<inheritdoc/>
        public string LocationInfo => null;

        ///<inheritdoc/>
        public ConditionViewTypes ConditionViewCondition => ConditionViewTypes.Normal;
        #endregion

        #region Constructor
        /// <summary>
        /// The default constructor.  Compartment and the list of tools it's receiving are required.
        /// </summary>
        public CompartmentToolDisplay(int compartment, List<(WcfToolInProcess,WcfToolDisplay)> tools, List<(WcfToolInProcess, WcfPersonalTool)> personalTools)
        {
            Compartment = compartment;
            mTools = tools;
            mPersonalTools = personalTools;
            // Merges both lists, sorts by part number and joins "PartNumber/Description" entries
            // with a blank line between them; for example, a tool B2/Wrench and a personal tool
            // A1/Gauge give "A1/Gauge", a blank line, then "B2/Wrench".
            ToolDescriptionString = string.Join($@"{Environment.NewLine}{Environment.NewLine}", mTools.Select(t => (t.Item2.MasterTool.PartNumber, t.Item2.MasterTool.Description)).Concat(mPersonalTools.Select(pt => (pt.Item2.PartNumber, pt.Item2.Description))).OrderBy(x => x.PartNumber).Select(x => x.PartNumber + "/" + x.Description));
        }
        #endregion

        ///<inheritdoc/>
        public List<WcfToolDisplay> GetTools()
        {
            return mTools.Select(t => t.Item2).ToList();
        }

        ///<inheritdoc/>
        public List<WcfPersonalTool> GetPersonalTools()
        {
            return mPersonalTools.Select(pt => pt.Item2).ToList();
        }

        /// <summary>
        /// Unlike the description, the result is not sorted: regular tools come first in list
        /// order, then personal tools.
        /// </summary>
        public List<IDropOffToolDisplay> GetReceiptDetailsList(ToolDisplayCache toolDisplayCache)
        {
            // The factory picks the concrete display type; InProcessId is set afterwards so each
            // receipt line can be traced back to its in-process record.
            var tools = mTools.Select(t => { IDropOffToolDisplay display = ToolDisplayFactory.CreateDropOffToolDisplay(t.Item2, toolDisplayCache, Compartment); display.InProcessId = t.Item1.Id; return display; }).ToList<IDropOffToolDisplay>();
            // Personal tools are always wrapped in DropOffPersonalTool, with the same compartment
            // and in-process id as regular tools.
            tools.AddRange(mPersonalTools.Select(pt => new DropOffPersonalTool(pt.Item2, toolDisplayCache, Compartment) { InProcessId = pt.Item1.Id }).ToList<IDropOffToolDisplay>());
            return tools;
        }
    }
}
