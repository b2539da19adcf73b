/*
 * Asks whether the operator is returning a tool issued to someone else, while a tool locator
 * highlights the pockets of the given detections. The constructor loads each detection's pocket
 * region on one database connection and builds the prompt with a single user's name, or the
 * other-users text when the names differ. It then shows the locator through an overlay wrapper
 * that cancels when tool detection finishes. A button press closes the overlay and reports the
 * answer. A cancel reports false with the second flag set.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ToolControlDatabase;
using ToolControlDatabase.Getters;
using ToolControlDevice.Hardware.DrawerState;
using ToolControlDevice.Hardware.Toolbox.UserControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class ReturnOtherUsersToolPrompter
    {
        /// <summary>
        /// The first argument is the answer. The second is true only when the overlay was
        /// cancelled, and in that case the first is false.
        /// </summary>
        private readonly Action<bool, bool> mCallback;
        private readonly ToolboxOverlayEventWrapper mOverlayWrapper;
        
        public ReturnOtherUsersToolPrompter(IDeviceInfo info, int drawerNumber,
            IDrawerStateChangeEventProvider drawerChangeEventProvider, List<ToolDetectData> toolCache, Action<bool,bool> callback)
        {
                mCallback = callback;
                List<IGenericUserFunction> userSelections = new List<IGenericUserFunction>
                {
                    new GenericUserCommandVM("✓", GUIStrings.Yes,
                        (Brush) Application.Current.FindResource("StdOkayBrush"), () => OnDialogResult(true), info,
                        ConditionLocations.L_352, HandlerType.Cancel),
                    new GenericUserCommandVM("X", GUIStrings.No,
                        (Brush) Application.Current.FindResource("StdAlertBrush"), () => OnDialogResult(false), info,
                        ConditionLocations.L_353, HandlerType.Cancel)
                };

                // toolCache must contain at least one entry, because First throws on an empty
                // list. A missing issued record gives an empty name.
                string firstUser = toolCache.First().ToolData.IssuedTool?.Employee.DisplayName ?? "";
                
                List<WcfRoi> wcfRoiList = new List<WcfRoi>(toolCache.Count);

                using (DbConnection conn = DalFactory.GetDbConnection(info.DbConnectionString))
                {
                    conn.Open();
                    WcfRoiGetter roiGetter = new WcfRoiGetter(conn);

                    foreach (var detect in toolCache)
                    {
                        wcfRoiList.Add(roiGetter.GetByPocketId(detect.PocketData.Cache.PocketID));
                        // One differing name switches the prompt to the other-users text. For
                        // example, tools issued to A and A give A, while tools issued to A and B
                        // give the other-users text.
                        if (!string.Equals(firstUser, detect.ToolData.IssuedTool?.Employee.DisplayName))
                            firstUser = GUIStrings.OtherUsers;
                    }
                }

                ToolLocatorVM locatorVM = new ToolLocatorVM(info, wcfRoiList,
                    drawerNumber, info.Device.SerialNumber, String.Format(GUIStrings.AreYouReturningOtherUsersTool, firstUser), true, true, null,
                    userSelections);

                mOverlayWrapper = new ToolboxOverlayEventWrapper(locatorVM,
                    info, drawerChangeEventProvider,
                    OnOverlayCancelled, publishOverlay: true, cancelOnToolDetectFinish: true);
                
                // The sound request, which carries the locator's message, is published on a
                // background task so that the constructor does not wait on it.
                Task.Run(() => info.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.None, locatorVM.UserMessage)));
        }

        private void OnOverlayCancelled()
        {
            mCallback?.Invoke(false,true);
        }

        private void OnDialogResult(bool accepted)
        {
            // The callback is not cleared here, so a cancel that arrives after a button press
            // would call it a second time.
            mOverlayWrapper.CloseOverlay();
            mCallback?.Invoke(accepted,false);
        }
    }
}
