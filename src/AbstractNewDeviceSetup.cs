using System;
using Common;
using ToolControlDevice.OverlayControls;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Devices;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice
{
    /// <summary>
    /// First-start setup of a device that has no serial number yet (see
    /// AbstractDeviceInfo.InitializeInner). Each GUI type opens the process its own way
    /// (<see cref="PromptUserToStartNewDeviceProcess"/>); a serial number entered on the on-screen
    /// keyboard must be well formed and of this program's device kind, is confirmed by the user and
    /// stored (<see cref="StoreNewSerialNumber"/>). The device then joins the service; once the join
    /// is done or given up, the window starts afresh as the new device.
    /// </summary>
    public abstract class AbstractNewDeviceSetup
    {
        /// <summary>The length of a device serial number (see SerialNumberValidator).</summary>
        private const int SERIAL_NUMBER_LENGTH = 8;

        protected readonly AbstractDeviceInfo mMediator;

        //---------------------------------------------------------------------------------------------
        protected AbstractNewDeviceSetup(AbstractDeviceInfo mediator)
        {
            mMediator = mediator;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the device still needs its setup: it has no serial number.</summary>
        public virtual bool RequiresSetup()
        {
            return string.IsNullOrWhiteSpace(mMediator.DeviceParameters?.SerialNumber);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Starts the setup on the window (the device's hardware is not started).</summary>
        public void StartSetupProcess()
        {
            Log.Write($"Starting new device setup for {mMediator.GuiType}");
            PromptUserToStartNewDeviceProcess();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The first question of the setup; ends in <see cref="PromptUserToEnterNewSerialNumber"/> or <see cref="OnSerialNumberEntered"/>.</summary>
        protected abstract void PromptUserToStartNewDeviceProcess();

        //---------------------------------------------------------------------------------------------
        /// <summary>Stores the serial number and what the device needs to start under it.</summary>
        protected abstract void StoreNewSerialNumber(string serialNumber);

        //---------------------------------------------------------------------------------------------
        /// <summary>Asks for the serial number on the on-screen keyboard; no answer goes back to the start.</summary>
        protected void PromptUserToEnterNewSerialNumber()
        {
            new TouchScreenKeyboardOverlayVM(mMediator, TouchScreenKeyboardKeySets.WithUnderscore, GUIStrings.SerialNumber, string.Empty,
                SERIAL_NUMBER_LENGTH, OnSerialNumberKeyboardResult, x => x != null && x.Trim().Length == SERIAL_NUMBER_LENGTH).Launch();
        }

        //---------------------------------------------------------------------------------------------
        private void OnSerialNumberKeyboardResult(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                Log.Write("No serial number entered");
                PromptUserToStartNewDeviceProcess();
                return;
            }

            OnSerialNumberEntered(text.Trim().ToUpperInvariant());
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Checks the serial number and asks the user to confirm it with the device it describes; a
        /// wrong one is shown and asked for again.
        /// </summary>
        protected void OnSerialNumberEntered(string serialNumber)
        {
            Log.Write("Serial number entered: " + serialNumber);

            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.NewDeviceSetupSerialNumber, mMediator, () =>
            {
                ValidateSerialNumber(serialNumber, ConditionLocations.NewDeviceSetupSerialNumber);
                DeviceInfo deviceInfo = SerialNumberValidator.GetDeviceInfoFromSerialNumber(serialNumber);

                new DialogOverlayVM(GUIStrings.Confirm + ": " + GUIStrings.SerialNumber + "\n" + serialNumber + "\n" + deviceInfo.DefaultDescription,
                    mMediator, x => OnSerialNumberConfirmResponse(x, serialNumber)).Launch();
            }, PromptUserToEnterNewSerialNumber);
        }

        //---------------------------------------------------------------------------------------------
        private void OnSerialNumberConfirmResponse(bool confirmed, string serialNumber)
        {
            Log.Write($"User {(confirmed ? "confirmed" : "rejected")} serial number {serialNumber}");

            if (!confirmed)
            {
                PromptUserToStartNewDeviceProcess();
                return;
            }

            new PleaseWaitVM(() =>
                {
                    StoreNewSerialNumber(serialNumber);
                    mMediator.PostSerialNumberValidateInitLoad();
                }, GUIStrings.Initializing, mMediator, ConditionLocations.NewDeviceSetupSerialNumber,
                () => StartServiceJoin(serialNumber), true, PromptUserToStartNewDeviceProcess).Launch();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Joins the new device to the service (its employees, tools and settings come from there);
        /// whatever the outcome, the window then starts the device anew.
        /// </summary>
        private void StartServiceJoin(string serialNumber)
        {
            Log.Write(Log.Type.IMPORTANT, $"Device {serialNumber} set up, joining the service");
            new JoinServiceOverlayVM(mMediator, serialNumber, null, _ => ReinitializeWindow(), true).Launch();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Has the window start a new mediator, which loads the device as now stored.</summary>
        protected void ReinitializeWindow()
        {
            Log.Write("New device setup done, reinitializing");
            mMediator.EventManager.GetEvent<WindowReinitializeRequestEvent>().Publish(new object());
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Throws a ToolControlException at <paramref name="location"/> unless the serial number is
        /// well formed and names a device this program runs (its GUI type).
        /// </summary>
        protected void ValidateSerialNumber(string serialNumber, ConditionLocations location)
        {
            DeviceInfo deviceInfo;
            try
            {
                deviceInfo = SerialNumberValidator.GetDeviceInfoFromSerialNumber(serialNumber);
            }
            catch (ToolControlException ex)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.FormatInvalid, location, ex.Condition.Details));
            }

            GuiTypes serialGuiType = deviceInfo.Type.GetGuiTypeFromDeviceHardwareType();
            if (serialGuiType != mMediator.GuiType)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.FormatInvalid, location,
                    $"Serial number {serialNumber} is of a {deviceInfo.DefaultDescription}, which this {mMediator.GuiType} program does not run"));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Shuts the device down (the user gave up the setup).</summary>
        protected void Shutdown(string reason)
        {
            Log.Write(Log.Type.IMPORTANT, "New device setup ends in a shutdown: " + reason);
            mMediator.EventManager.GetEvent<ShutdownRequestEvent>().Publish(new ShutdownRequestInfo(ShutdownTypes.Shutdown, "New device setup: " + reason));
        }
    }
}
