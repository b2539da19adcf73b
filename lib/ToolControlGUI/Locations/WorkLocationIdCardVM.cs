using System;
using System.Collections.Generic;
using Common;
using ToolControlDatabase.Getters;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Locations
{
    /// <summary>
    /// The card of where the logged-in employee works: the work location, the generic location in
    /// it and the work order; empty while none is chosen.
    /// </summary>
    public class WorkLocationIdCardVM : LocationIdCardVM
    {
        private WcfLocationGeneric mLocationGeneric;
        private string mWorkOrder;

        //---------------------------------------------------------------------------------------------
        public WorkLocationIdCardVM(IDisplayManagerInfo info)
            : base(info)
        {
        }

        /// <summary>The generic location within the work location, or null.</summary>
        public WcfLocationGeneric LocationGeneric => mLocationGeneric;

        /// <summary>The work order, or null.</summary>
        public string WorkOrder => mWorkOrder;

        /// <summary>"work location / generic location / work order", of the parts that are set.</summary>
        public override string DisplayName
        {
            get
            {
                var parts = new List<string>();
                if (!IsEmpty)
                {
                    parts.Add(Location.Name);
                }
                if (mLocationGeneric != null)
                {
                    parts.Add(mLocationGeneric.Name);
                }
                if (!string.IsNullOrWhiteSpace(mWorkOrder))
                {
                    parts.Add(mWorkOrder);
                }
                return string.Join(" / ", parts);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Shows the work location (a negative ID: none), the generic location (null: none) and the work order.</summary>
        public void ChangeSelection(int workLocationId, int? locationGenericId, string workOrder = null)
        {
            mLocationGeneric = null;
            if (locationGenericId.HasValue)
            {
                try
                {
                    mLocationGeneric = DisplayDbReader.Read(Info, connection => new WcfLocationGenericGetter(connection).GetByPrimaryKey(locationGenericId.Value));
                }
                catch (Exception ex)
                {
                    Log.Write(Log.Type.Warning, $"Generic location {locationGenericId} not read for the ID card: {ex.Message}");
                }
                mLocationGeneric = mLocationGeneric ?? new WcfLocationGeneric { Id = locationGenericId.Value, Name = locationGenericId.Value.ToString() };
            }
            mWorkOrder = workOrder;
            ChangeSelectionId(workLocationId);
        }
    }
}
