/*
 * Asks the operator a yes/no question while a tool locator highlights the given regions in a
 * drawer, and reports the answer through a callback. The constructor builds Yes and No buttons,
 * puts them in a ToolLocatorVM, and shows it through a ToolboxOverlayEventWrapper that calls back
 * when the overlay is cancelled. A button press closes the overlay and reports true or false. A
 * cancel reports null. Both paths clear the callback under one lock, so only the first outcome is
 * delivered.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Common;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Toolbox.UserControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlOperations.EventLog;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class LocateToolPrompterVM
    {
        private readonly object mLockObject = new object();
        private readonly IDeviceInfo mDeviceInfo;
        /// <summary>
        /// Receives true for Yes, false for No, or null when the overlay was cancelled. It is
        /// cleared after its first use.
        /// </summary>
        private Action<bool?> mCallback;
        /// <summary>
        /// Kept so that the cancel path runs its handler under the same location as the No button.
        /// </summary>
        private readonly ConditionLocations mDeclineLocation;
        private readonly ToolboxOverlayEventWrapper mOverlayWrapper;

        public LocateToolPrompterVM(IDeviceInfo info, int drawerNumber, string serialNumber, string userPrompt,
            ConditionLocations acceptLocation, ConditionLocations declineLocation,
            IDrawerStateChangeEventProvider drawerChangeEventProvider, List<WcfRoi> roiList, Action<bool?> callback,
            bool cancelOnToolResults = false, string toolDetails = null)
        {
            mCallback = callback;
            mDeviceInfo = info;
            mDeclineLocation = declineLocation;
            List<IGenericUserFunction> userSelections = new List<IGenericUserFunction>
            {
                new GenericUserCommandVM("✓", GUIStrings.Yes, (Brush)Application.Current.FindResource("StdOkayBrush"),
                    () => OnDialogResult(true), info, acceptLocation, HandlerType.Cancel),
                new GenericUserCommandVM("X", GUIStrings.No, (Brush)Application.Current.FindResource("StdAlertBrush"),
                    () => OnDialogResult(false), info, declineLocation, HandlerType.Cancel)
            };
            ToolLocatorVM locatorVM = new ToolLocatorVM(info, roiList, drawerNumber, serialNumber,
                    userPrompt, true, true, toolDetails, userSelections);

            // cancelOnToolResults is passed through, so the overlay can also be cancelled when
            // tool detection finishes, which leads to the null result.
            mOverlayWrapper = new ToolboxOverlayEventWrapper(locatorVM, info, drawerChangeEventProvider,
                OnOverlayCancelledEvent, publishOverlay: true, cancelOnToolDetectFinish: cancelOnToolResults);
            
            // Publishes a sound request with SoundFiles.None when the prompt is built.
            info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.None));
        }

        private void OnOverlayCancelledEvent()
        {
            // The callback runs inside the error handler wrapper, under the decline location.
            mDeviceInfo.ErrorHandlerFactory(() =>
            {
                lock (mLockObject)
                {
                    mCallback?.Invoke(null);
                    mCallback = null;
                }
            }, mDeclineLocation);            
        }

        private void OnDialogResult(bool accepted)
        {
            lock (mLockObject)            
            {
                // The overlay is closed before the answer is reported, inside the lock, so a
                // cancel that arrives at the same time finds the callback already cleared.
                mOverlayWrapper.CloseOverlay();
                mCallback?.Invoke(accepted);
                mCallback = null;
            }
            
        }
    }

}
