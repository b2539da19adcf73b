using System;
using Common;
using ToolControlDatabase.Getters;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Locations
{
    /// <summary>The ID card of a location on the screen: its name and kind; empty while no location is shown.</summary>
    public class LocationIdCardVM : NotifyPropertyChangedBase
    {
        private WcfLocation mLocation;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the card is shown on (its database is where locations are read).</param>
        public LocationIdCardVM(IDisplayManagerInfo info)
        {
            Info = info;
        }

        /// <summary>The display the card is shown on.</summary>
        protected IDisplayManagerInfo Info { get; }

        /// <summary>The location shown; null when none is.</summary>
        public WcfLocation Location => mLocation;

        public bool IsEmpty => mLocation == null;

        /// <summary>The location's name; empty when no location is shown.</summary>
        public virtual string DisplayName => mLocation?.Name ?? string.Empty;

        //---------------------------------------------------------------------------------------------
        /// <summary>Shows the location of that ID (a negative ID: none); a location the database does not know is shown by its ID.</summary>
        public void ChangeSelectionId(int locationId)
        {
            mLocation = locationId < 0 ? null : ReadLocation(locationId);
            OnPropertyChanged(string.Empty);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The location of that ID as the display's database knows it; one with only its ID when it does not.</summary>
        protected WcfLocation ReadLocation(int locationId)
        {
            WcfLocation location = null;
            try
            {
                location = DisplayDbReader.Read(Info, connection => new WcfLocationGetter(connection).GetByPrimaryKey(locationId));
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.Warning, $"Location {locationId} not read for the ID card: {ex.Message}");
            }
            return location ?? new WcfLocation(LocationTypes.Undetermined) { Id = locationId, Name = locationId.ToString() };
        }
    }
}
