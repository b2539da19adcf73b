using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Input;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Base of the standard overlays: user instructions at the top, a body, and the standard
    /// buttons — Cancel (enabled by default), Finish (enabled when <see cref="FinishCommandCanExecute"/>
    /// allows, by default not), Diagnostics (when a subclass enables it) and QR (when a subclass
    /// gives a QR text) — with an optional help key and on-screen keypad button.
    /// </summary>
    public abstract class AbstractStandardDeviceOverlayVM : AbstractOverlayVM
    {
        private readonly bool mSpeakUserInstructions;
        private readonly bool mHasQrString;
        private string mUserInstructions;
        private bool mIsOpen;

        //---------------------------------------------------------------------------------------------
        /// <param name="userInstructions">The text at the top of the overlay.</param>
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="helpKey">The overlay's help topic.</param>
        /// <param name="startOpen">Whether the overlay's body starts expanded.</param>
        /// <param name="closingSeconds">Seconds after activation at which the overlay cancels itself; 0 never.</param>
        /// <param name="displayKeypadOption">Whether the on-screen keypad button is offered.</param>
        /// <param name="cancelAction">Called when the overlay is cancelled.</param>
        /// <param name="speakUserInstructions">Whether the instructions are spoken when the overlay activates.</param>
        protected AbstractStandardDeviceOverlayVM(string userInstructions, IDisplayManagerInfo info, HelpMenuKey helpKey = HelpMenuKey.None,
            bool startOpen = true, int closingSeconds = 0, bool displayKeypadOption = true, Action cancelAction = null,
            bool speakUserInstructions = false)
            : base(info, closingSeconds, cancelAction)
        {
            mUserInstructions = userInstructions;
            HelpKey = helpKey;
            mIsOpen = startOpen;
            DisplayKeypadOption = displayKeypadOption;
            mSpeakUserInstructions = speakUserInstructions;
            // The QR button is offered only by overlays that give a QR text.
            mHasQrString = GetType().GetMethod(nameof(GetQrString), BindingFlags.Instance | BindingFlags.NonPublic)?.DeclaringType
                != typeof(AbstractStandardDeviceOverlayVM);

            FinishCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && FinishCommandCanExecute(),
                ExecuteDelegate = x => FinishCommandExecute()
            };
            DiagnosticsCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && DiagnosticsCommandCanExecute(),
                ExecuteDelegate = x => DiagnosticsCommandExecute()
            };
            QrCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && mHasQrString,
                ExecuteDelegate = x => QrCommandExecute()
            };
            KeypadCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, HandlerType.Log, false, true)
            {
                CanExecuteDelegate = x => DisplayKeypadOption,
                ExecuteDelegate = x => OpenOnScreenKeypad()
            };
        }

        /// <summary>The text at the top of the overlay.</summary>
        public virtual string UserInstructions
        {
            get => mUserInstructions;
            protected set
            {
                mUserInstructions = value;
                OnPropertyChanged(nameof(UserInstructions));
            }
        }

        /// <summary>The overlay's help topic.</summary>
        public HelpMenuKey HelpKey { get; }

        /// <summary>Whether the overlay's body is expanded (bound two-way by the view's expander).</summary>
        public bool IsOpen
        {
            get => mIsOpen;
            set
            {
                mIsOpen = value;
                OnPropertyChanged(nameof(IsOpen));
            }
        }

        /// <summary>Whether the on-screen keypad button is shown.</summary>
        public bool DisplayKeypadOption { get; }

        public ICommand FinishCommand { get; }

        public ICommand DiagnosticsCommand { get; }

        public ICommand QrCommand { get; }

        public ICommand KeypadCommand { get; }

        //---------------------------------------------------------------------------------------------
        public override void Activate()
        {
            if (mSpeakUserInstructions && !string.IsNullOrEmpty(UserInstructions))
            {
                Info?.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.NoFile, UserInstructions));
            }
            base.Activate();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether Finish is enabled; by default it is not.</summary>
        protected virtual bool FinishCommandCanExecute()
        {
            return false;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Finishes the overlay as completed.</summary>
        protected virtual void FinishCommandExecute()
        {
            HardCancel(OverlayFinishTypes.OperationCompleted);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether Diagnostics is enabled; by default it is not.</summary>
        protected virtual bool DiagnosticsCommandCanExecute()
        {
            return false;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Opens the overlay's diagnostics; subclasses that enable the button say how.</summary>
        protected virtual void DiagnosticsCommandExecute()
        {
            Log.Write($"{GetType().Name} has no diagnostics");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The text the QR button shows; null (the default) hides the button.</summary>
        protected virtual string GetQrString()
        {
            return null;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Shows the QR text of the overlay in a message over it, and logs it.</summary>
        protected virtual void QrCommandExecute()
        {
            string qrString = GetQrString() ?? string.Empty;
            Log.Write($"{GetType().Name} QR text: {qrString}");
            new MessageOverlayVM(qrString, Info).Launch();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Starts the Windows on-screen keyboard.</summary>
        private static void OpenOnScreenKeypad()
        {
            Process.Start(new ProcessStartInfo("osk.exe") { UseShellExecute = true });
        }
    }
}
