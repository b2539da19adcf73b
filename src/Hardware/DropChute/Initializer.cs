/*
 * Brings up the drop chute hardware as one timed sequence. It creates the door and scanner
 * controllers and initialises the scanner, then opens the chute and, once that succeeds, closes it
 * again. Each door command has a 20-second timeout, and whichever of the reply or the timeout
 * comes first decides the outcome. FinishProcess is the single exit point: mResultsLock and
 * mResultsSent let it report at most one ConditionInfo to the Start callback.
 */
using System;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.ToolKiosk;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlDevice.Hardware.ToolKiosk.DropChute;

namespace ToolControlDevice.Hardware.DropChute
{
    public class Initializer : IHardwareInitializer
    {
        public Initializer(IToolReturnHAL hal)
        {
            mHal = hal;
        }

        public event Action<string> StatusUpdated;
        
        /// <summary>
        /// Must run first: it stores the callback that FinishProcess reports to and builds both
        /// controllers used by the door commands and the HAL handoff.
        /// </summary>
        public void Start(Action<ConditionInfo> callback)
        {
            mCallback = callback;
            
            mDropChuteDoorInterface = new DropChuteDoorController();
            mDropChuteScannerInterface = new DropChuteScannerController();
            try
            {
                mDropChuteScannerInterface.Init();
            }
            catch (Exception ex)
            {
                // Without its scanner the chute cannot start: the connection error is the result.
                Log.Write(ex);
                FinishProcess(new ConditionInfo(ConditionCodes.DeviceConnectionError, ConditionLocations.DropChuteController, ex.Message));
                return;
            }
            
            // The timer is created only after the scanner initialised, so an early scanner failure
            // reaches FinishProcess with no timer to stop.
            mTimeoutTimer = new TimerWithStatusUpdate();
            
            OpenDropChute();
        }
        
        private void StartTimer(string message, ConditionLocations location)
        {
            // Each call restarts the shared timer with a fresh 20-second window; if it expires
            // first, FinishProcess gets TimeoutError tagged with that step's location.
            mTimeoutTimer.StartTimer(numSeconds: 20, message, text => StatusUpdated?.Invoke(text),
                () => FinishProcess(new ConditionInfo(ConditionCodes.TimeoutError, location)));
        }

        private void OpenDropChute()
        {
            DropChuteCommand(mDropChuteDoorInterface.OpenChute, CloseDropChute, ConditionLocations.InitialiserController_OpenDropChuteSuccess, GUIStrings.Opening);
        }

        private void CloseDropChute()
        {
            DropChuteCommand(mDropChuteDoorInterface.CloseChute, 
                () => FinishProcess(new ConditionInfo(ConditionCodes.Success, ConditionLocations.InitialiserController_CloseDropChuteSuccess)),
                ConditionLocations.InitialiserController_CloseDropChuteSuccess,
                GUIStrings.Closing);
        }

        /// <summary>
        /// Runs one door step. The reply handler stops the timer and drops the reply if a result
        /// was already sent, for example after a timeout. Otherwise it chains to successAction or
        /// finishes with the device's condition and details under this step's location.
        /// </summary>
        private void DropChuteCommand(Action<Action<ConditionInfo>> commandWithCallback, Action successAction, ConditionLocations location, string commandTitle)
        {
            StartTimer($"{GUIStrings.DropChute}: {commandTitle}", location);
            commandWithCallback.Invoke(result =>
            {
                // Null-conditional because FinishProcess may already have disposed and cleared the
                // timer.
                mTimeoutTimer?.StopTimer();
                lock (mResultsLock)
                {
                    if (mResultsSent)
                    {
                        Log.Write(Log.Type.WARNING, $"Ignoring post-timeout response ({nameof(result)} = {result}");
                        return;
                    }
                }
                
                if (result.Condition == ConditionCodes.Success)
                {
                    successAction();
                }
                else
                {
                    StatusUpdated?.Invoke($"{GUIStrings.DropChute}: {commandTitle} ({GUIStrings.Failed})");
                    FinishProcess(new ConditionInfo(result.Condition, location, result.Details));
                }
            });
        }
        
        private void FinishProcess(ConditionInfo result)
        {
            lock (mResultsLock)
            {
                // The timeout notice is logged and shown even when a result was already sent.
                if (result.Condition == ConditionCodes.TimeoutError)
                {
                    Log.Write(Log.Type.WARNING, "Timeout");
                    StatusUpdated?.Invoke($"{GUIStrings.DropChute}: {GUIStrings.Timeout}");
                }

                if (!mResultsSent)
                {
                    mResultsSent = true;
                    if (result.Condition == ConditionCodes.Success)
                    {
                        StatusUpdated?.Invoke(GUIStrings.Success);
                    }
                    
                    if (mTimeoutTimer is not null)
                    {
                        mTimeoutTimer.StopTimer();
                        mTimeoutTimer.Dispose();
                        mTimeoutTimer = null;
                    }

                    // A scanner connection error still hands both controllers to the HAL; timeouts
                    // and command failures do not assign them here.
                    if (result.Condition == ConditionCodes.Success || 
                        result.Condition == ConditionCodes.DeviceConnectionError)
                    {
                        mHal.DropChuteDoorInterface = mDropChuteDoorInterface;
                        mHal.DropChuteScannerInterface = mDropChuteScannerInterface;
                    }
                    // The callback runs while the lock is held, after the timer has been released.
                    mCallback?.Invoke(result);
                }
            }
        }
        
        private readonly IToolReturnHAL mHal;
        private Action<ConditionInfo> mCallback;
        private IDropChuteDoors mDropChuteDoorInterface;
        private IDropChuteScanner mDropChuteScannerInterface;
        
        private TimerWithStatusUpdate mTimeoutTimer;
        private bool mResultsSent;
        private readonly object mResultsLock = new object();
    }
}
