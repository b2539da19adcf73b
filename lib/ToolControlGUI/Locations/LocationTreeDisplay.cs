using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using Common;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Locations
{
    /// <summary>A location in a tree of locations, with the locations directly under it.</summary>
    public class LocationTreeDisplay : NotifyPropertyChangedBase
    {
        private bool mIsExpanded;
        private bool mIsSelected;

        //---------------------------------------------------------------------------------------------
        /// <param name="location">The location.</param>
        /// <param name="parent">The node above, or null for a root.</param>
        public LocationTreeDisplay(WcfLocation location, LocationTreeDisplay parent)
        {
            Location = location;
            Parent = parent;
            Children = new ObservableCollection<LocationTreeDisplay>();
        }

        public WcfLocation Location { get; }

        public int Id => Location.Id;

        public string Name => Location.Name;

        public LocationTypes LocationType => Location.LocationType;

        /// <summary>The node above, or null for a root.</summary>
        public LocationTreeDisplay Parent { get; }

        /// <summary>The locations directly under this one, by name.</summary>
        public ObservableCollection<LocationTreeDisplay> Children { get; }

        /// <summary>The names from the root down to this location, "root / ... / name".</summary>
        public string Path => Parent == null ? Name : $"{Parent.Path} / {Name}";

        /// <summary>Whether the tree shows the children (bound two-way by the tree view).</summary>
        public bool IsExpanded
        {
            get => mIsExpanded;
            set
            {
                mIsExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        /// <summary>Whether the node is the tree's selection (bound two-way by the tree view).</summary>
        public bool IsSelected
        {
            get => mIsSelected;
            set
            {
                mIsSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>This node and every node under it, parents first.</summary>
        public IEnumerable<LocationTreeDisplay> SelfAndDescendants()
        {
            yield return this;
            foreach (LocationTreeDisplay child in Children)
            {
                foreach (LocationTreeDisplay node in child.SelfAndDescendants())
                {
                    yield return node;
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The tree of the active locations under the root (the root expanded), as the database
        /// holds them; null when the database does not know the root.
        /// </summary>
        public static LocationTreeDisplay Load(DbConnection connection, int rootLocationId)
        {
            var getter = new WcfLocationGetter(connection);
            WcfLocation rootLocation = getter.GetByPrimaryKey(rootLocationId);
            if (rootLocation == null)
            {
                return null;
            }
            var root = new LocationTreeDisplay(rootLocation, null) { IsExpanded = true };
            var nodes = new Dictionary<int, LocationTreeDisplay> { [root.Id] = root };

            // Parents come before their children, so each parent node exists when its children are read.
            foreach (int id in new LocationTreeDb(connection).GetListOfChildrenIds(rootLocationId))
            {
                WcfLocation location = getter.GetByPrimaryKey(id);
                WcfLocation parentLocation = getter.GetByChildLocationId(id);
                if (location == null || location.Deactivated || parentLocation == null
                    || !nodes.TryGetValue(parentLocation.Id, out LocationTreeDisplay parent))
                {
                    continue;
                }
                var node = new LocationTreeDisplay(location, parent);
                parent.Children.Add(node);
                nodes[id] = node;
            }
            foreach (LocationTreeDisplay node in nodes.Values)
            {
                List<LocationTreeDisplay> byName = node.Children.OrderBy(c => c.Name).ToList();
                node.Children.Clear();
                byName.ForEach(node.Children.Add);
            }
            return root;
        }
    }
}
