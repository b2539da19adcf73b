using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;

namespace ToolControlGUI.Tools
{
    /// <summary>The counts a tool list shows for its tools (all of them, or one employee's).</summary>
    public class ToolListStatistics : NotifyPropertyChangedBase
    {
        private bool mDeviceHasAlerts;

        /// <summary>How many tools there are.</summary>
        public int Total { get; private set; }

        /// <summary>How many of them are issued.</summary>
        public int Issued { get; private set; }

        /// <summary>How many of them show an alerting status.</summary>
        public int Alerted { get; private set; }

        /// <summary>How many verifications are waiting.</summary>
        public int VerificationsNeeded { get; private set; }

        /// <summary>Whether the device itself shows an alerting status.</summary>
        public bool DeviceHasAlerts
        {
            get => mDeviceHasAlerts;
            set
            {
                mDeviceHasAlerts = value;
                OnPropertyChanged(nameof(DeviceHasAlerts));
                OnPropertyChanged(nameof(HasAlerts));
            }
        }

        /// <summary>Whether anything asks for attention: an alerted tool, a waiting verification or the device.</summary>
        public bool HasAlerts => mDeviceHasAlerts || Alerted > 0 || VerificationsNeeded > 0;

        //---------------------------------------------------------------------------------------------
        /// <summary>Counts the tools (those issued to the employee when one is given) and takes the number of waiting verifications.</summary>
        public void Update(IEnumerable<ToolDisplay> tools, int? employeeId, int verificationsNeeded)
        {
            List<ToolDisplay> counted = employeeId.HasValue ? tools.Where(t => t.IsIssuedForEmployee(employeeId)).ToList() : tools.ToList();
            Total = counted.Count;
            Issued = counted.Count(t => t.IsIssued);
            Alerted = counted.Count(t => t.IsStatusAlerted);
            VerificationsNeeded = verificationsNeeded;
            OnPropertyChanged(string.Empty);
        }
    }
}
