/*
 * Shows an image with instruction text as a device overlay and can play an audio prompt when the
 * view model is built. It reports the user's choice to the caller's callback: true on finish,
 * false on cancel.
 */
using System;
using System.Windows.Media;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    public class DeviceImageWithPromptVM : AbstractStandardDeviceOverlayVM
    {
        private readonly Action<bool> mCallback;
        public ImageSource UserImage { get; }

        public DeviceImageWithPromptVM(ImageSource imageSource, string userInstructions,
            Action<bool> callback, IDisplayManagerInfo info, SoundInfo audioPrompt = null) : 
            base(userInstructions, info, HelpMenuKey.None)
        {
            mCallback = callback;
            UserImage = imageSource;

            // The sound request is published once, from the constructor, so the prompt plays when
            // the overlay is created and not when it is shown or closed.
            if (audioPrompt != null)
                info.EventManager.GetEvent<SoundRequestEvent>().Publish(audioPrompt);
        }

        /// <summary>
        /// Finish is always enabled, so the user can confirm at any time.
        /// </summary>
        protected override bool FinishCommandCanExecute()
        {
            return true;
        }

        protected override void CancelCommandExecute()
        {
            base.CancelCommandExecute();
            // The base cancel handling runs first, then the callback gets false; a null callback
            // is skipped.
            mCallback?.Invoke(false);
        }

        protected override void FinishCommandExecute()
        {
            base.FinishCommandExecute();
            mCallback?.Invoke(true);
        }
    }
}
