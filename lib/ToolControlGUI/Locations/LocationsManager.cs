using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Linq;
using ToolControlGUI.AdminClient;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Locations
{
    /// <summary>The Locations tab of the administration screen: the tree of locations under the display's current location.</summary>
    public class LocationsManager : AbstractAdminTabItemVM
    {
        private IReadOnlyList<LocationTreeDisplay> mRoots = new List<LocationTreeDisplay>();
        private LocationTreeDisplay mSelectedNode;

        //---------------------------------------------------------------------------------------------
        public LocationsManager(IDisplayManagerInfo info)
            : base(info, GUIStrings.SubLocations)
        {
        }

        /// <summary>The tree shown: the current location with the locations under it.</summary>
        public IReadOnlyList<LocationTreeDisplay> Roots
        {
            get => mRoots;
            private set
            {
                mRoots = value;
                OnPropertyChanged(nameof(Roots));
            }
        }

        /// <summary>The location picked in the tree, or null.</summary>
        public LocationTreeDisplay SelectedNode
        {
            get => mSelectedNode;
            private set
            {
                mSelectedNode = value;
                OnPropertyChanged(nameof(SelectedNode));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads the tree under the current location; the list holds its locations by path.</summary>
        protected override IEnumerable<AdminListItem> LoadItems(DbConnection connection)
        {
            foreach (LocationTreeDisplay node in mRoots.SelectMany(r => r.SelfAndDescendants()))
            {
                node.PropertyChanged -= OnNodePropertyChanged;
            }
            int? rootId = Info.CurrentLocation?.Id;
            LocationTreeDisplay root = rootId.HasValue ? LocationTreeDisplay.Load(connection, rootId.Value) : null;
            List<LocationTreeDisplay> nodes = root?.SelfAndDescendants().ToList() ?? new List<LocationTreeDisplay>();
            foreach (LocationTreeDisplay node in nodes)
            {
                node.PropertyChanged += OnNodePropertyChanged;
            }
            SelectedNode = null;
            Roots = root == null ? new List<LocationTreeDisplay>() : new List<LocationTreeDisplay> { root };
            return nodes.Select(n => new AdminListItem(n.Id, n.Name, $"{n.Path} ({n.LocationType})"));
        }

        //---------------------------------------------------------------------------------------------
        private void OnNodePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LocationTreeDisplay.IsSelected) && sender is LocationTreeDisplay node && node.IsSelected)
            {
                SelectedNode = node;
            }
        }
    }
}
