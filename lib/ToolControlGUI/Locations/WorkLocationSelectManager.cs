using System;
using System.Linq;
using Common;
using ToolControlDatabase.Update;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Locations
{
    /// <summary>
    /// Asks an employee logging in where they work: a location under the device's parent location.
    /// Starts when made. The callback is called once: with the employee, the parent location, the
    /// work location picked (null: none) and no generic location or work order when the employee
    /// goes on, or with a null employee when the choice is abandoned (cancelled or timed out).
    /// </summary>
    public class WorkLocationSelectManager
    {
        private readonly WcfEmployee mEmployee;
        private readonly int mParentLocationId;
        private readonly Action<WcfEmployee, int?, WcfLocation, WcfLocationGeneric, string> mCallback;
        private LocationTreePickerOverlayVM mPicker;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the choice is made on.</param>
        /// <param name="deviceLocationId">The device's own location (not a place to work).</param>
        /// <param name="employee">The employee logging in.</param>
        /// <param name="parentLocationId">The device's parent location, under which the work locations are.</param>
        /// <param name="callback">Called once with the choice (see the class).</param>
        /// <param name="allowNoWorkLocation">Whether the employee may go on without picking a work location.</param>
        /// <param name="closingSeconds">Seconds after which an unanswered choice is abandoned; 0 never.</param>
        public WorkLocationSelectManager(IDisplayManagerInfo info, int deviceLocationId, WcfEmployee employee, int parentLocationId,
            Action<WcfEmployee, int?, WcfLocation, WcfLocationGeneric, string> callback, bool allowNoWorkLocation, int closingSeconds)
        {
            mEmployee = employee;
            mParentLocationId = parentLocationId;
            mCallback = callback;

            int candidates = DisplayDbReader.Read(info, connection =>
                new LocationTreeDb(connection).GetListOfChildrenIds(parentLocationId).Count(id => id != deviceLocationId));
            if (candidates == 0)
            {
                Log.Write($"No work locations under location {parentLocationId}; going on without one");
                mCallback?.Invoke(employee, parentLocationId, null, null, null);
                return;
            }

            mPicker = new LocationTreePickerOverlayVM(info, $"{GUIStrings.Select}: {GUIStrings.SubLocations}", parentLocationId, OnPicked,
                closingSeconds, allowNoWorkLocation);
            mPicker.Launch();
        }

        //---------------------------------------------------------------------------------------------
        private void OnPicked(LocationTreeDisplay picked)
        {
            bool goOn = mPicker?.FinishType == OverlayFinishTypes.OperationCompleted;
            mPicker = null;
            Log.Write(goOn ? $"Work location picked: {picked?.Id.ToString() ?? "none"}" : "Work location choice abandoned");
            if (goOn)
            {
                mCallback?.Invoke(mEmployee, mParentLocationId, picked?.Location, null, null);
            }
            else
            {
                mCallback?.Invoke(null, null, null, null, null);
            }
        }
    }
}
