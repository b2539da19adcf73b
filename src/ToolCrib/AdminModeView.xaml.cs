/*
 * Code-behind for the admin mode tabs. On each tab selection change it builds a TabController once
 * and lets it call SetTabContent for the new tab. SetTabContent runs in a background task: it
 * takes the matching lazily created screen manager from the AdminModeManager DataContext, builds
 * that tab's view on the UI thread the first time the tab is shown, and makes its view model the
 * current screen manager. The exit tab tears admin mode down instead, and moving to a screen that
 * is filtered raises a dialog offering to keep or clear the filters.
 */
namespace ToolControlDevice.ToolCrib
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using ToolControlGUI;
    using ToolControlGUI.AdminClient;
    using ToolControlGUI.Shared;
    using ToolControlGUI.Shared.SelectorButtons;

    public partial class AdminModeView: UserControl
    {
        /// <summary>
        /// Built on the first selection change from the tab control and the manager's Info, then
        /// reused for every later change.
        /// </summary>
        private TabController mTabController;

        /// <summary>
        /// Any DataContext other than an AdminModeManager throws on this cast; null passes through.
        /// </summary>
        public AdminModeManager AdminModeManager => (AdminModeManager)this.DataContext;

        public AdminModeView()
        {
            this.InitializeComponent();
        }

        private void OnTabControlSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.mTabController ??= new TabController(this.AdminModeTabControl, this.AdminModeManager.Info);
            this.mTabController.OnTabControlSelectionChanged(sender, e, this.SetTabContent);
        }

        private void SetTabContent(TabItem newTab)
        {
            // Both values are read here, before the background task starts; every later write to a
            // WPF object is sent back to the UI thread.
            var newTabContentCopyForBackground = newTab?.Content;
            var adminModeManagerCopyForBackground = this.AdminModeManager;

            ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() =>
            {
                if (newTab != null)
                {
                    // Content is built only the first time a tab is shown; a tab that already has
                    // content goes straight to selecting its view model.
                    if (newTabContentCopyForBackground == null)
                    {
                        var dataContext = (object)null;
                        Func<object, object> getContentAction = null;

                        // Each page maps to one manager and one view factory; the checks are
                        // independent, so a tab that matches none leaves getContentAction null and
                        // nothing is built.
                        if (ReferenceEquals(newTab, this.ToolsPage))
                        {
                            dataContext = adminModeManagerCopyForBackground.MasterToolsManager;
                            getContentAction = (dc) => new BasicScreen{DataContext = dc};
                        }

                        if (ReferenceEquals(newTab, this.ToolStatesPage))
                        { 
                            dataContext = adminModeManagerCopyForBackground.ToolStatesManager;
                            getContentAction = (dc) => new ToolControlGUI.Reports.ToolState.ToolStatesView{DataContext = dc};
                        }

                        if (ReferenceEquals(newTab, this.LocationsPage))
                        { 
                            dataContext = adminModeManagerCopyForBackground.LocationsManager;
                            getContentAction = (dc) => new BasicScreenTree{DataContext = dc};
                        }

                        if (ReferenceEquals(newTab, this.EmployeesPage))
                        {
                            dataContext = adminModeManagerCopyForBackground.EmployeesManager;
                            getContentAction = (dc) => new BasicScreen{DataContext = dc};
                        }

                        if (ReferenceEquals(newTab, this.GroupsPage))
                        {
                            dataContext = adminModeManagerCopyForBackground.GroupsManager;
                            getContentAction = (dc) => new BasicScreen{DataContext = dc};
                        }

                        if (ReferenceEquals(newTab, this.HistoryPage))
                        {
                            dataContext = adminModeManagerCopyForBackground.HistoryManager;
                            getContentAction = (dc) => new ToolControlGUI.History.HistoryTabView{DataContext = dc};
                        }

                        if (ReferenceEquals(newTab, this.ReportsPage))
                        {
                            dataContext = adminModeManagerCopyForBackground.ReportsManager;
                            getContentAction = (dc) => new BasicScreen{DataContext = dc};
                        }

                        // The exit tab gets no content: it is cleared, the current screen manager
                        // is dropped, and Exit disposes the tab managers and calls the exit
                        // callback.
                        if (ReferenceEquals(newTab, this.ExitPage))
                        {
                            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() => newTab.Content = null);
                            adminModeManagerCopyForBackground.CurrentScreenManager = null;
                            adminModeManagerCopyForBackground.Exit();
                        }

                        if (getContentAction != null)
                        {
                            // The view is constructed on the UI thread, and the result is written
                            // back into the captured local that the next step reads.
                            ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
                            {
                                newTabContentCopyForBackground = getContentAction(dataContext);
                                newTab.Content = newTabContentCopyForBackground;
                            });
                        }
                    }

                    if (newTabContentCopyForBackground is FrameworkElement vm2)
                    {
                        var previousTabScreenManager = adminModeManagerCopyForBackground.CurrentScreenManager;
                        // The DataContext is read on the UI thread; setting CurrentScreenManager
                        // deselects the previous tab manager and selects the new one.
                        adminModeManagerCopyForBackground.CurrentScreenManager = ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(()
                            => vm2.DataContext as IAdminTabItem);

                        // The warning shows only when the screen manager actually changed and the
                        // new one reports filters; the callback clears the filters when the dialog
                        // returns false.
                        if (previousTabScreenManager != adminModeManagerCopyForBackground.CurrentScreenManager &&
                            (adminModeManagerCopyForBackground.CurrentScreenManager?.IsFiltered ?? false))
                        {
                            new DialogOverlayVM(
                                ToolControlSystem.LocalizedText.GUIStrings.FilteredViewWarning,
                                adminModeManagerCopyForBackground.Info,
                                (x) => {if (!x) {adminModeManagerCopyForBackground.CurrentScreenManager.ClearFilters();}},
                                ToolControlSystem.LocalizedText.GUIStrings.Continue,
                                ToolControlSystem.LocalizedText.GUIStrings.Clear).Launch();
                        }
                    }
                }
                else
                {
                    // With no tab selected, no screen manager is current.
                    adminModeManagerCopyForBackground.CurrentScreenManager = null;
                }
            });
        }
    }
}
