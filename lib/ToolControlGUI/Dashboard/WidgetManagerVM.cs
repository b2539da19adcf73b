using System;
using System.Collections.Generic;
using Common;
using ToolControlGUI.AdminClient;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Dashboard
{
    /// <summary>
    /// The dashboard of a display: whether it is the selected (shown) page, and which of its widgets
    /// is brought to the front. A hot link to a dashboard widget selects the dashboard and focuses
    /// that widget. Its widgets are the customizations of the display's location (each a name and a
    /// text), as the dashboard editor stores them, read again each time the dashboard is selected.
    /// </summary>
    public class WidgetManagerVM : NotifyPropertyChangedBase, IDisposable
    {
        private readonly IDisplayManagerInfo mInfo;
        private bool mIsSelected;
        private int? mFocusedWidgetId;
        private bool mIsDisposed;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the dashboard is shown on.</param>
        public WidgetManagerVM(IDisplayManagerInfo info)
        {
            mInfo = info;
        }

        /// <summary>Whether the dashboard is the page shown.</summary>
        public bool IsSelected
        {
            get => mIsSelected;
            set
            {
                if (mIsSelected != value)
                {
                    mIsSelected = value;
                    if (value)
                    {
                        Customizations = DisplayDbReader.Read(mInfo, connection => AdminDashboardCustomEditorVM.ReadLocationCustomizations(connection,
                            mInfo.CurrentLocation?.Id ?? mInfo.EventInfo?.DeviceLocationId ?? -1)) ?? new List<WcfCustomization>();
                        OnPropertyChanged(nameof(Customizations));
                    }
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>The dashboard's widgets: the location's customizations as last read.</summary>
        public List<WcfCustomization> Customizations { get; private set; } = new List<WcfCustomization>();

        /// <summary>The id of the widget brought to the front by the last hot link; null when none.</summary>
        public int? FocusedWidgetId
        {
            get => mFocusedWidgetId;
            private set
            {
                mFocusedWidgetId = value;
                OnPropertyChanged(nameof(FocusedWidgetId));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Follows a hot link to a dashboard widget: the dashboard is selected and the widget with
        /// the link's id is focused. Links of other kinds, and links after disposal, are ignored.
        /// </summary>
        public void ExecuteHotLink(HotLinkNavigationInfo target)
        {
            if (mIsDisposed || target == null)
            {
                return;
            }
            if (target.Type != HotLinkTargetTypes.DashboardWidget)
            {
                Log.Write($"Dashboard ignores {target.LogInfo()}");
                return;
            }
            Log.Write($"Dashboard on {mInfo?.SystemIdentifier}: {target.LogInfo()}");
            IsSelected = true;
            FocusedWidgetId = target.Id;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stops following hot links and clears the focused widget.</summary>
        public void Dispose()
        {
            mIsDisposed = true;
            IsSelected = false;
            FocusedWidgetId = null;
        }
    }
}
