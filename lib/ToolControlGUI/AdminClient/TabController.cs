using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.AdminClient
{
    /// <summary>
    /// Watches the tab changes of an administration screen: a tab holding unsaved changes is only
    /// left once the user agrees to discard them; otherwise the new tab gets its content.
    /// </summary>
    public class TabController
    {
        private readonly TabControl mTabControl;
        private readonly IDisplayManagerInfo mInfo;
        private bool mSelectionBeingRestored;
        private TabItem mApprovedTab;

        //---------------------------------------------------------------------------------------------
        public TabController(TabControl tabControl, IDisplayManagerInfo info)
        {
            mTabControl = tabControl;
            mInfo = info;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Handles the tab control's selection change (changes bubbling up from lists inside the
        /// tabs are ignored): gives the new tab its content through <paramref name="setTabContent"/>,
        /// unless the tab left holds unsaved changes the user wants to keep.
        /// </summary>
        public void OnTabControlSelectionChanged(object sender, SelectionChangedEventArgs e, Action<TabItem> setTabContent)
        {
            if (!ReferenceEquals(e.OriginalSource, mTabControl) || mSelectionBeingRestored)
            {
                return;
            }
            e.Handled = true;

            TabItem newTab = e.AddedItems.OfType<TabItem>().FirstOrDefault();
            TabItem oldTab = e.RemovedItems.OfType<TabItem>().FirstOrDefault();
            bool approved = newTab != null && ReferenceEquals(newTab, mApprovedTab);
            mApprovedTab = null;

            if (!approved && (oldTab?.Content as FrameworkElement)?.DataContext is IAdminTabItem oldItem && oldItem.IsChanged)
            {
                // Back to the tab with the changes until the user decides.
                mSelectionBeingRestored = true;
                mTabControl.SelectedItem = oldTab;
                mSelectionBeingRestored = false;
                new DialogOverlayVM(GUIStrings.UnsavedChangesWarning, mInfo, discard =>
                {
                    if (discard)
                    {
                        ThreadHelper.LaunchOnUIThreadWithExceptionsOnCallingThread(() =>
                        {
                            mApprovedTab = newTab;
                            mTabControl.SelectedItem = newTab;
                        });
                    }
                }, GUIStrings.UnsavedChangesDiscardOption, GUIStrings.UnsavedChangesReturnOption).Launch();
                return;
            }

            setTabContent?.Invoke(newTab);
        }
    }
}
