/*
 * Brings the board up in a fixed chain. It creates the socket interface, starts a timeout of 20,
 * and connects. On connection it builds the executor and sends debug mode on, then the firmware
 * query, then the installed-latch query, each started from the previous step's success callback.
 * The timeout, any failed step, and the final latch check all end in FinishProcess, which reports
 * only once. That outcome decides whether the door interfaces go to the HAL or the connection
 * objects are disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.CommandsDralaNix;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.ToolKiosk;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.CbiBoard
{
    public class Initializer : IHardwareInitializer
    {
        public event Action<string> StatusUpdated;
        private IToolReturnHAL mHal;
        private FxCbiBoard mInitializedInterface;
        private WcfDeviceParameters mDeviceParameters;
        private HardwareInterface mHardwareInterface;
        private Action<ConditionInfo> mCallback;
        private TimerWithStatusUpdate mTimeoutTimer;
        private readonly object mResultsLock = new object();
        private bool mResultsSent;

        public Initializer(IToolReturnHAL hal, WcfDeviceParameters deviceParams)
        {
            mHal = hal;
            mDeviceParameters = deviceParams;
        }

        public void Start(Action<ConditionInfo> callback)
        {
            mCallback = callback;
            // A fixed fallback address is used when the setup or its CBI address is null.
            mHardwareInterface = new HardwareInterface(mDeviceParameters.ToolReturnSetup?.CbiIpAddress ?? "192.168.255.3");
            mTimeoutTimer = new TimerWithStatusUpdate();
            // The timer's status text is forwarded as StatusUpdated, and on expiry it reports
            // TimedOut unless a result was already sent.
            mTimeoutTimer.StartTimer(20, GUIStrings.Connecting, (x) => StatusUpdated?.Invoke(x), OnConnectionTimedOut);
            // Subscribed before connecting starts, so the first connection change reaches this
            // handler.
            mHardwareInterface.ConnectionChangedEvent += OnHardwareInterfaceConnectionChanged;
            StatusUpdated?.Invoke(GUIStrings.Connecting);
            mHardwareInterface.StartConnecting();
        }

        private void OnConnectionTimedOut()
        {
            FinishProcess(new ConditionInfo(ConditionCodes.TimedOut, ConditionLocations.FxCbiBoardInit, null));
        }

        private void OnHardwareInterfaceConnectionChanged(object item, bool connected)
        {
            // A disconnect only updates the status text and reports no result from here.
            StatusUpdated?.Invoke(connected ? GUIStrings.Success : GUIStrings.NotConnected);
            if (connected)
            {
                // Stopping the timer here keeps the connection timeout from cutting off the
                // command chain that follows.
                mTimeoutTimer.StopTimer();
                // Each connected event that arrives before the result is sent builds a new
                // executor and restarts the chain.
                mInitializedInterface = new FxCbiBoard(mHardwareInterface);
                mInitializedInterface.SendCommandToDevice(new SetDebugModeCommand(true, OnSetDebugModeResult));
            }
        }

        private void OnSetDebugModeResult(CommandResults result)
        {
            if (result == CommandResults.Success)
            {
                mInitializedInterface.SendCommandToDevice(new GetFirmwareVersionsCommand(OnGetFirmwareVersionsResult));
            }
            else
            {
                FinishProcess(new ConditionInfo(ConditionCodes.Failed, ConditionLocations.FxCbiBoardSetDebugMode, null));
            }
        }

        private void OnGetFirmwareVersionsResult(CommandResults result, string versions)
        {
            if (result == CommandResults.Success)
            {
                Common.Log.Write(versions);
                // The firmware text is only logged, and the chain continues whatever it contains.
                mInitializedInterface.SendCommandToDevice(new GetInstalledLatchNumbersCommand(OnGetInstalledLatchNumbersResult));
            }

            else
            {
                FinishProcess(new ConditionInfo(ConditionCodes.Failed, ConditionLocations.FxCbiBoardGetFirmwareVersions, null));
            }
        }

        private void OnGetInstalledLatchNumbersResult(CommandResults result, List<int> installedLatchNumbers)
        {
            if (result == CommandResults.Success)
            {
                // With no configured module items, the layout counts as undefined before any
                // latches are compared.
                if (mDeviceParameters.ToolReturnSetup?.ModuleItems == null)
                {
                    FinishProcess(new ConditionInfo(ConditionCodes.FxErrorHardwareLayoutUndefined, ConditionLocations.FxCbiBoardInit, $"{GUIStrings.Undefined} - {GUIStrings.ToolReturnDoorConfiguration}"));
                }
                else if(installedLatchNumbers.Contains(127))
                {
                    FinishProcess(new ConditionInfo(ConditionCodes.FxErrorHardwareLayoutUndefined, ConditionLocations.FxCbiBoardInit, $"{GUIStrings.Undefined} - {GUIStrings.FxLatchAddressAssignment}"));
                    
                }                
                else
                {
                    // Only items whose type has an addressable latch take part, each by its
                    // configured address.
                    var postedLatchNums = mDeviceParameters.ToolReturnSetup.ModuleItems.Where(i => i.ItemType.HasAddressableLatch()).Select(i => i.Address).ToList();
                    // Equal counts plus an empty Except mean the same set when neither list has
                    // duplicates. For example, configured [1,2,3] matches installed [3,2,1], while
                    // [1,2] against [1,2,3] fails on the count.
                    if (postedLatchNums.Count != installedLatchNumbers.Count  || 
                                   postedLatchNums.Except(installedLatchNumbers).Count() != 0)
                    {
                        FinishProcess(new ConditionInfo(ConditionCodes.FxErrorHardwareMismatch, ConditionLocations.FxCbiBoardInit, GUIStrings.FxLatchAddressAssignment));
                    }
                    else
                    {
                        FinishProcess(new ConditionInfo(ConditionCodes.Success, ConditionLocations.FxCbiBoardInit, null));
                    }
                }
            }
            else
            {
                FinishProcess(new ConditionInfo(ConditionCodes.Failed, ConditionLocations.FxCbiBoardGetInstalledLatchNumbers, null));
            }
        }

        /// <summary>
        /// Reached from the timer, the socket event and the command callbacks, possibly on
        /// different threads; the lock and the flag let only the first result through, and later
        /// calls do nothing.
        /// </summary>
        private void FinishProcess(ConditionInfo result)
        {
            lock (mResultsLock)
            {
                if (!mResultsSent)
                {
                    mResultsSent = true;
                    // Unsubscribing stops a later reconnect from building another executor.
                    mHardwareInterface.ConnectionChangedEvent -= OnHardwareInterfaceConnectionChanged;
                    if(mTimeoutTimer != null)
                    {
                        mTimeoutTimer.StopTimer();
                        mTimeoutTimer.Dispose();
                        mTimeoutTimer = null;
                    }

                    // The door interfaces are handed over even when the layout is undefined or
                    // does not match the latches, so latches can still be driven to set it up.
                    // Otherwise the connection is closed, so it does not keep reconnecting; after
                    // a timeout the executor may still be null.
                    if (result.Condition == ConditionCodes.Success || 
                        result.Condition == ConditionCodes.FxErrorHardwareLayoutUndefined ||
                        result.Condition == ConditionCodes.FxErrorHardwareMismatch)
                    {
                        // These three outcomes come only from the latch check, after the executor
                        // has been built.
                        mHal.DoorControlInterface = mInitializedInterface;
                        mHal.DoorStateChangeInterface = mInitializedInterface?.DoorStateChangeEventProvider;
                    }
                    else if (mInitializedInterface != null)
                    {
                        // A failure after the executor was built disposes the executor and not the
                        // socket interface.
                        mInitializedInterface.Dispose();
                    }
                    else
                    {
                        // No executor exists here, as after a timeout before any connection, so
                        // the socket interface itself is disposed.
                        mHardwareInterface.Dispose();
                    }

                    // The callback runs inside the lock, after the HAL assignment or the disposal.
                    mCallback?.Invoke(result);
                }
            }
        }
    }
}
