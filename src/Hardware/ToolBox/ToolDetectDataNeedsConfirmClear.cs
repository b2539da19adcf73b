/*
 * Wraps a detected tool record as a selectable screen item. Its DisplayName is a multi-line text
 * built once in the constructor. A non-null record contributes a line for each non-blank customer
 * id, serial number and the two user fields, which are labelled with the passed titles. It also
 * adds the return-to-toolbox status with its employee, an employee looked up through the given
 * connection when the status Info holds a value, and the issued description when the tool is
 * issued. A null record yields a fixed two-line message instead.
 */
using System.Data.Common;
using System.Text;
using ToolControlDatabase.Update;
using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class ToolDetectDataNeedsConfirmClear : IScreenObject, I_IdObject
    {
        public ToolDetectData DetectData { get; }

        public ToolDetectDataNeedsConfirmClear(ToolDetectData tdd, bool initiallySelected, string udfTitle01,
            string udfTitle02, DbConnection dbConnection)
        {
            DetectData = tdd;
            // Fixed at construction; the property has no setter.
            IsSelected = initiallySelected;

            StringBuilder displayString = new StringBuilder();
            if (tdd != null)
            {
                if (!string.IsNullOrWhiteSpace(tdd.ToolData.ToolInfo.CustomerID))
                {
                    displayString.AppendLine(GUIStrings.CustomerIdAbbreviation + ": " +
                                             tdd.ToolData.ToolInfo.CustomerID);
                }

                if (!string.IsNullOrWhiteSpace(tdd.ToolData.ToolInfo.SerialNumber))
                {
                    displayString.AppendLine(GUIStrings.SerialNumberAbbreviation + ": " +
                                         tdd.ToolData.ToolInfo.SerialNumber);
                }

                if (!string.IsNullOrWhiteSpace(tdd.ToolData.ToolInfo.User01))
                {
                    displayString.AppendLine(udfTitle01 + ": " + tdd.ToolData.ToolInfo.User01);
                }

                if (!string.IsNullOrWhiteSpace(tdd.ToolData.ToolInfo.User02))
                {
                    displayString.AppendLine(udfTitle02 + ": " + tdd.ToolData.ToolInfo.User02);
                }

                // Only a status of type ReturnToolBox is shown. When GetToolStatusDisplay returns
                // null, the whole block is skipped.
                ToolStatusDisplay returnStatusToolStatusDisplay =
                    tdd.ToolData.GetToolStatusDisplay(ToolStatuses.ReturnToolBox);
                if (returnStatusToolStatusDisplay != null)
                {
                    displayString.AppendLine(returnStatusToolStatusDisplay.StatusType.DisplayName);
                    displayString.AppendLine(GUIStrings.Returned + ": " +
                                             returnStatusToolStatusDisplay.Employee.DisplayName);
                    if (returnStatusToolStatusDisplay.ToolStatus.Info != null)
                    {
                        // Uses the caller's connection; this constructor neither opens nor closes
                        // it. Info's value is looked up as an employee id, and an id with no
                        // matching employee adds no line.
                        EmployeeDb db = new EmployeeDb(dbConnection);
                        ToolControlSystem.Wcf.WcfEmployee employee = db.GetById(returnStatusToolStatusDisplay.ToolStatus.Info.Value);
                        if(employee!=null)
                            displayString.AppendLine(GUIStrings.Issued + ": " + employee.DisplayName);
                    }
                }

                // The issued description comes last, after any return status lines.
                if (tdd.Issued)
                {
                    displayString.AppendLine(tdd.ToolData.IssuedToolDescriptionString);
                }
            }
            else
            {
                displayString.AppendLine(GUIStrings.DoesNotBelongInDevice);
                displayString.AppendLine(GUIStrings.RestorePreviousIssuedData);
            }

            DisplayName = displayString.ToString();
        }

        public string DisplayName { get; }
        /// <summary>
        /// Id comes from the wrapped record.
        /// </summary>
        public int Id => DetectData.Id;
        public bool IsSelected { get; }
    }
}
