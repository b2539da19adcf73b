using System;
using Common;
using ToolControlDatabase.Update;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Employees
{
    /// <summary>
    /// The ID card of an employee on the screen: the employee's name and badge, with the card's
    /// picture; empty (the default picture alone) while no real employee is shown.
    /// </summary>
    public class EmployeeIdCardVM : NotifyPropertyChangedBase
    {
        private readonly IDisplayManagerInfo mInfo;
        private WcfEmployee mEmployee;

        //---------------------------------------------------------------------------------------------
        /// <summary>A card without a picture of its own.</summary>
        public EmployeeIdCardVM(IDisplayManagerInfo info)
            : this(info, null)
        {
        }

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the card is shown on.</param>
        /// <param name="defaultImage">The card's picture (an ImageSource), shown for every employee; null for none.</param>
        public EmployeeIdCardVM(IDisplayManagerInfo info, object defaultImage)
        {
            mInfo = info;
            Image = defaultImage;
        }

        /// <summary>The employee shown; null when none is.</summary>
        public WcfEmployee Employee => mEmployee;

        /// <summary>The card's picture (an ImageSource), or null.</summary>
        public object Image { get; }

        /// <summary>Whether no real employee is shown (nobody, or the locked employee).</summary>
        public bool IsEmpty => mEmployee == null || mEmployee.Id == EmployeeDefaults.EmployeeLocked.Id;

        /// <summary>The employee's name; empty when the card is empty.</summary>
        public string DisplayName => IsEmpty ? string.Empty : (mEmployee.DisplayName ?? $"{mEmployee.FirstName} {mEmployee.LastName}".Trim());

        /// <summary>The employee's badge; empty when the card is empty.</summary>
        public string Badge => IsEmpty ? string.Empty : mEmployee.Badge ?? string.Empty;

        //---------------------------------------------------------------------------------------------
        /// <summary>Shows the employee (null: nobody).</summary>
        public void ChangeSelection(WcfEmployee employee)
        {
            mEmployee = employee;
            OnPropertyChanged(string.Empty);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Shows the employee of that ID as the display's database knows it; an employee it does
        /// not know is shown by its ID alone.
        /// </summary>
        public void ChangeSelectionId(int employeeId)
        {
            WcfEmployee employee = null;
            try
            {
                employee = DisplayDbReader.Read(mInfo, connection => new EmployeeDb(connection, false).GetById(employeeId));
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.Warning, $"Employee {employeeId} not read for the ID card: {ex.Message}");
            }
            ChangeSelection(employee ?? new WcfEmployee { Id = employeeId, DisplayName = employeeId.ToString() });
        }
    }
}
