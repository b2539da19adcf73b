using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Locations
{
    /// <summary>
    /// An overlay that shows the tree of locations under a root and lets the user pick one. The
    /// callback is called once: with the picked location when the user finishes, with null when
    /// the overlay closes any other way.
    /// </summary>
    public class LocationTreePickerOverlayVM : AbstractStandardDeviceOverlayVM
    {
        private readonly int mRootLocationId;
        private readonly bool mAllowNoSelection;
        private Action<LocationTreeDisplay> mCallback;
        private IReadOnlyList<LocationTreeDisplay> mRoots = new List<LocationTreeDisplay>();
        private LocationTreeDisplay mResult;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="userInstructions">The text at the top.</param>
        /// <param name="rootLocationId">The location whose tree is shown.</param>
        /// <param name="callback">Called once with the picked location, or null.</param>
        /// <param name="closingSeconds">Seconds after which the overlay cancels itself; 0 never.</param>
        /// <param name="allowNoSelection">Whether Finish is enabled with nothing picked.</param>
        public LocationTreePickerOverlayVM(IDisplayManagerInfo info, string userInstructions, int rootLocationId, Action<LocationTreeDisplay> callback,
            int closingSeconds = 0, bool allowNoSelection = false)
            : base(userInstructions, info, closingSeconds: closingSeconds)
        {
            mRootLocationId = rootLocationId;
            mCallback = callback;
            mAllowNoSelection = allowNoSelection;
        }

        /// <summary>The tree shown: the root location (empty until it is read).</summary>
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
        public LocationTreeDisplay SelectedLocation => mRoots.SelectMany(r => r.SelfAndDescendants()).FirstOrDefault(n => n.IsSelected);

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads the tree in the background, then shows it.</summary>
        public override void Activate()
        {
            base.Activate();
            ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.Overlay, Info, () =>
            {
                LocationTreeDisplay root = DisplayDbReader.Read(Info, connection => LocationTreeDisplay.Load(connection, mRootLocationId));
                List<LocationTreeDisplay> roots = root == null ? new List<LocationTreeDisplay>() : new List<LocationTreeDisplay> { root };
                foreach (LocationTreeDisplay node in roots.SelectMany(r => r.SelfAndDescendants()))
                {
                    AddPropertyChangeHandler(node, OnNodePropertyChanged);
                }
                Roots = roots;
            });
        }

        //---------------------------------------------------------------------------------------------
        protected override bool FinishCommandCanExecute()
        {
            return mAllowNoSelection || SelectedLocation != null;
        }

        //---------------------------------------------------------------------------------------------
        protected override void FinishCommandExecute()
        {
            mResult = SelectedLocation;
            base.FinishCommandExecute();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Calls the callback with the result (null unless finished by the user).</summary>
        protected override void OnFinished()
        {
            base.OnFinished();
            Action<LocationTreeDisplay> callback = mCallback;
            mCallback = null;
            callback?.Invoke(FinishType == OverlayFinishTypes.OperationCompleted ? mResult : null);
        }

        //---------------------------------------------------------------------------------------------
        private void OnNodePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LocationTreeDisplay.IsSelected))
            {
                OnPropertyChanged(nameof(SelectedLocation));
                ThreadHelper.RefreshCommandCanExecute();
            }
        }
    }
}
