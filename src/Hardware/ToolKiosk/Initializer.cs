/*
 * Runs the tool kiosk's hardware initializers one after another on background tasks and stops at
 * the first one that reports a condition other than None. Start builds a queue of factories: a
 * drop chute step only when the setup lists a DropChuteMotor item, and always a CBI board step
 * after it. Each step's completion callback re-enters OnInitializerFinished, which unhooks that
 * step and starts the next one. While a step runs, its status strings are relayed through
 * StatusUpdated.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.CbiBoard;

namespace ToolControlDevice.Hardware.ToolKiosk
{
    public class Initializer : IHardwareInitializer
    {
        private readonly IToolReturnHAL mHal;
        private readonly WcfDeviceParameters mDeviceParameters;
        private Action<ConditionInfo> mCallback;
        private Queue<Func<IHardwareInitializer>> mInitializerQueue;

        public Initializer(IToolReturnHAL hal, WcfDeviceParameters deviceParams)
        {
            this.mHal = hal;
            this.mDeviceParameters = deviceParams;
        }

        public event Action<string> StatusUpdated;

        public void Start(Action<ConditionInfo> callback)
        {
            this.mCallback = callback;
            ConditionInfo result = null;

            bool hasDropChuteMotor = false;
            if (this.mDeviceParameters?.ToolReturnSetup != null)
            {
                // If the parameters or ToolReturnSetup are null, this stays false and only the CBI
                // board step is queued.
                hasDropChuteMotor = this.mDeviceParameters.ToolReturnSetup.GetListOfModuleItems().Any(i => i.ItemType == FxModuleItemTypes.DropChuteMotor);
            }

            this.mInitializerQueue = new Queue<Func<IHardwareInitializer>>();

            if (hasDropChuteMotor)
            {
                // The queue holds factories, so an initializer is constructed only when it is
                // dequeued, which happens after every earlier step has succeeded.
                this.mInitializerQueue.Enqueue(() => new Hardware.DropChute.Initializer(this.mHal));
            }

            this.mInitializerQueue.Enqueue(() => new CbiBoard.Initializer(this.mHal, this.mDeviceParameters));

            // A null result counts as success, so this call starts the first queued initializer.
            OnInitializerFinished(result, null);
        }

        private void OnInitializerFinished(ConditionInfo result, IHardwareInitializer resultsInitializer)
        {
            if (resultsInitializer != null)
            {
                // Unhooking here keeps a finished initializer's later status messages from
                // reaching this class's subscribers.
                resultsInitializer.StatusUpdated -= OnInitializerStatusUpdated;
            }

            if (result == null || result.Condition == ConditionCodes.None)
            {
                if (this.mInitializerQueue.Count > 0)
                {
                    IHardwareInitializer initializer = this.mInitializerQueue.Dequeue()();
                    initializer.StatusUpdated += new Action<string>(this.OnInitializerStatusUpdated);
                    // The completion callback calls back into this method, so the next step is
                    // started from whatever thread the previous one finished on.
                    Task.Run(() => initializer.Start((ConditionInfo res) => OnInitializerFinished(res, initializer)));
                    return;
                }
            }

            // This is reached on the first failure or once the queue is empty. After a run where
            // every step succeeds, the caller receives the last step's result.
            this.mCallback(result);
        }

        private void OnInitializerStatusUpdated(string status)
        {
            this.StatusUpdated?.Invoke(status);
        }
    }
}
