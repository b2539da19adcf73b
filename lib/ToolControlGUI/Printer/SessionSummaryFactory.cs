using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Printer;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI
{
    /// <summary>Makes the summaries shown at the end of the device sessions (see <see cref="SessionSummaryVM"/>).</summary>
    public static class SessionSummaryFactory
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The tools issued and returned in a toolbox or locker session: one line per changed tool,
        /// saying whether it was issued or returned (with the quantity for a consumable).
        /// </summary>
        public static SessionSummaryVM CreateToolIssueSessionSummaryVM(List<WcfToolChangeUpdate> updates, IDisplayManagerInfo info, Action printAction,
                                                                       int timeoutSeconds, Action finishedCallback = null, string title = null)
        {
            var lines = new List<string>();
            foreach (WcfToolChangeUpdate update in updates ?? new List<WcfToolChangeUpdate>())
            {
                WcfIssuedToolChange change = update.IssuedToolChange;
                string tool = ToolText(update.Tool, update.Id);
                if (change == null)
                {
                    continue;
                }
                if (change.QuantityToIssue > 0)
                {
                    lines.Add($"{GUIStrings.Issued}: {tool}{QuantityText(change.QuantityToIssue)}");
                }
                if (change.QuantityToReturn > 0)
                {
                    lines.Add($"{GUIStrings.Returned}: {tool}{QuantityText(change.QuantityToReturn)}");
                }
            }
            return new SessionSummaryVM(info, title ?? $"{GUIStrings.Summary}: {GUIStrings.Tools}", lines, printAction, timeoutSeconds, finishedCallback);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The personal tools deleted at a kiosk.</summary>
        public static SessionSummaryVM CreatePersonalToolsDeletedSessionSumaryVM(IEnumerable<IToolDisplay> tools, IDisplayManagerInfo info, int timeoutSeconds)
        {
            return ForToolDisplays(info, $"{GUIStrings.PersonalTool}: {GUIStrings.Deleted}", tools, null, timeoutSeconds, null);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tools a courier put in a compartment for an employee.</summary>
        public static SessionSummaryVM CreateToolDeliverySessionSumaryVM(IEnumerable<IToolDisplay> tools, IDisplayManagerInfo info, Action printAction, int timeoutSeconds)
        {
            return ForToolDisplays(info, $"{GUIStrings.Tools}: {GUIStrings.Delivered}", tools, printAction, timeoutSeconds, null);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tracking bags a courier picked up; closes only on OK.</summary>
        public static SessionSummaryVM CreateToolPickUpSessionSumaryVM(IEnumerable<IToolDisplay> bags, IDisplayManagerInfo info, Action printAction)
        {
            return ForToolDisplays(info, $"{GUIStrings.Tools}: {GUIStrings.PickedUp}", bags, printAction, 0, null);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tools an employee dropped off.</summary>
        public static SessionSummaryVM CreateToolDropOffSessionSumaryVM(IEnumerable<IToolDisplay> tools, IDisplayManagerInfo info, Action printAction,
                                                                        int timeoutSeconds, Action finishedCallback)
        {
            return ForToolDisplays(info, $"{GUIStrings.Tools}: {GUIStrings.DroppedOff}", tools, printAction, timeoutSeconds, finishedCallback);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The tools an employee took from the compartments, and how many personal tools with them.</summary>
        public static SessionSummaryVM CreateToolReceiptSessionSumaryVM(List<WcfToolDisplay> tools, IDisplayManagerInfo info, int personalToolCount,
                                                                        Action printAction, int timeoutSeconds)
        {
            List<string> lines = (tools ?? new List<WcfToolDisplay>()).Select(t => ToolText(t.Tool, t.Tool?.ID ?? 0, t.MasterTool)).ToList();
            if (personalToolCount > 0)
            {
                lines.Add($"{GUIStrings.PersonalTool}: {personalToolCount}");
            }
            return new SessionSummaryVM(info, $"{GUIStrings.Tools}: {GUIStrings.Received}", lines, printAction, timeoutSeconds);
        }

        //---------------------------------------------------------------------------------------------
        private static SessionSummaryVM ForToolDisplays(IDisplayManagerInfo info, string title, IEnumerable<IToolDisplay> tools, Action printAction,
                                                        int timeoutSeconds, Action finishedCallback)
        {
            var lines = new List<string>();
            foreach (IToolDisplay tool in tools ?? Enumerable.Empty<IToolDisplay>())
            {
                lines.Add(string.IsNullOrWhiteSpace(tool.IssuedToolDescriptionString)
                    ? tool.ToolDescriptionString
                    : $"{tool.ToolDescriptionString} ({tool.IssuedToolDescriptionString})");
            }
            return new SessionSummaryVM(info, title, lines, printAction, timeoutSeconds, finishedCallback);
        }

        //---------------------------------------------------------------------------------------------
        private static string ToolText(WcfTool tool, int toolId, WcfMasterTool masterTool = null)
        {
            if (masterTool != null)
            {
                return $"{masterTool.PartNumber} {masterTool.Description}".Trim();
            }
            if (tool == null)
            {
                return $"#{toolId}";
            }
            return string.IsNullOrEmpty(tool.CustomerID) ? $"#{tool.ID}" : tool.CustomerID;
        }

        //---------------------------------------------------------------------------------------------
        private static string QuantityText(decimal quantity)
        {
            return quantity == 1m ? string.Empty : $" x {quantity:0.##}";
        }
    }
}
