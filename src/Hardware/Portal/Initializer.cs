/*
 * Owns the portal's hardware interfaces and brings them up one device at a time.
 * HardwareAbstractionLayer holds the interface properties, hands out an Initializer bound to
 * itself, and releases the interfaces on shutdown. Initializer queues three sub-initializers
 * (control board, RFID reader, webcam), runs each on a background task, and chains to the next
 * from its completion handler. Failures are collected along the way, and one combined
 * ConditionInfo is passed to the caller's callback after the queue is empty. Status text from
 * whichever sub-initializer is running is forwarded through Initializer.StatusUpdated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.PortalControlBoard;
using ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader;
using ToolControlGUI;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Portal
{
    public class HardwareAbstractionLayer : IPortalHAL
    {
        private Action<CommandResults> mDisposeCallback;

        #region Interface Accessors

        public IPortalControlCommandExecutor DoorControlInterface { get; set; }
        public ITagReader TagReaderInterface { get; set; }
        public IPortalAndonController AndonInterface { get; set; }
        public INumPadInputEventProvider NumPadInputInterface { get; set; }
        public IPortalSwitchReadEventProvider SwitchReadInterface { get; set; }
        public ISecurityCameraProvider SecurityCameraInterface { get; set; }
        public bool BypassDualBadgeScannerCheck { get; }

        public IHardwareInitializer GetInitializer(WcfDeviceParameters deviceParameters)
        {
            return new Initializer(this, deviceParameters);
        }

        #endregion Interface Accessors

        #region Shutdown Process

        /// <summary>
        /// Disposes the andon, tag reader and door control interfaces in that order and sets each
        /// to null, so a repeated call skips them. The camera interface is only dropped, not
        /// disposed. The callback always receives Success and is invoked synchronously before
        /// returning.
        /// </summary>
        public void Shutdown(Action<CommandResults> callback)
        {
            mDisposeCallback = callback;
            if (AndonInterface != null)
            {
                AndonInterface.Dispose();
                AndonInterface = null;
            }
            if (TagReaderInterface != null)
            {
                TagReaderInterface.Dispose();
                TagReaderInterface = null;
            }
            if (DoorControlInterface != null)
            {
                DoorControlInterface.Dispose();
                DoorControlInterface = null;
            }
            if (SecurityCameraInterface != null)
            {
                SecurityCameraInterface = null;
            }
            mDisposeCallback?.Invoke(CommandResults.Success);
        }

        #endregion Shutdown Process
    }

    public class Initializer : IHardwareInitializer
    {
        private readonly IPortalHAL mHal;
        private readonly WcfDeviceParameters mDeviceParameters;
        /// <summary>
        /// Holds only the non-Success results, across all steps of one Start run.
        /// </summary>
        private readonly List<ConditionInfo> mInitFailureList = new List<ConditionInfo>();
        private Action<ConditionInfo> mCallback;
        public event Action<string> StatusUpdated;

        /// <summary>
        /// Factories rather than instances, so each sub-initializer is built only when its turn
        /// comes.
        /// </summary>
        private Queue<Func<IHardwareInitializer>> mInitializerQueue;

        public Initializer(IPortalHAL hal, WcfDeviceParameters deviceParams)
        {
            mHal = hal;
            mDeviceParameters = deviceParams;
        }

        /// <summary>
        /// Builds the queue in fixed order and starts the chain. Start is not reentrant: a second
        /// call replaces the queue and callback while mInitFailureList keeps earlier failures.
        /// </summary>
        public void Start(Action<ConditionInfo> callback)
        {
            mCallback = callback;
            ConditionInfo result = null;

            mInitializerQueue = new Queue<Func<IHardwareInitializer>>();
            mInitializerQueue.Enqueue(() => new PortalControlBoard.Initializer(mHal));
            mInitializerQueue.Enqueue(() => new RfidReaders.ImpinjRfidReader.Initializer(mHal, mDeviceParameters.RfidReadTimeMilliSecs, mDeviceParameters.RfidReaderConfig, "192.168.168.20"));
            mInitializerQueue.Enqueue(() => new WebCamInitializer(mHal));

            // A null result and a null initializer mean nothing is recorded or unsubscribed. This
            // call just starts the first step, including its 500 ms pause on the caller's thread.
            OnInitializerFinished(result, null);
        }

        /// <summary>
        /// Runs once per finished step and once at the start. Both the background task's error
        /// callback and the initializer's own callback route here, so the chain advances either
        /// way.
        /// </summary>
        private void OnInitializerFinished(ConditionInfo result, IHardwareInitializer resultsInitializer)
        {
            if (resultsInitializer != null)
            {
                // Detaches the finished initializer so it no longer forwards status text.
                resultsInitializer.StatusUpdated -= OnInitializerStatusUpdated;
            }

            if (result != null && result.Condition != ConditionCodes.Success)
            {
                mInitFailureList.Add(result);
            }

            // Aggregates once the queue is drained: no failures gives Success, exactly one is
            // passed on unchanged, and two or more become MultipleInitFailure with each failure's
            // DevInfo joined by newlines.
            if (mInitializerQueue.Count == 0)
            {
                if (mInitFailureList.Count == 0)
                {
                    mCallback(new ConditionInfo(ConditionCodes.Success, ConditionLocations.PortalDevice, null));
                }
                else if (mInitFailureList.Count == 1)
                {
                    mCallback(mInitFailureList[0]);
                }
                else
                {
                    string deviceErrorDetails = string.Join("\n", mInitFailureList.Select(f => f.DevInfo()));
                    mCallback(new ConditionInfo(ConditionCodes.MultipleInitFailure, ConditionLocations.PortalDevice, deviceErrorDetails));
                }
            }
            else
            {
                // Pauses 2 s before the next step after a failure and 500 ms otherwise. After the
                // first step this sleep runs on the background task thread.
                if (result != null && result.Condition != ConditionCodes.Success)
                {
                    Thread.Sleep(2000);
                }
                else
                {
                    Thread.Sleep(500);
                }

                var initializer = mInitializerQueue.Dequeue()();
                initializer.StatusUpdated += OnInitializerStatusUpdated;

                // The next step's Start runs on a background task, and its result re-enters this
                // method, so the steps never overlap.
                ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.PortalDevice, (r) => OnInitializerFinished(r, initializer), () => initializer.Start((res) => OnInitializerFinished(res, initializer)));
            }
        }

        private void OnInitializerStatusUpdated(string status)
        {
            StatusUpdated?.Invoke(status);
        }
    }
}
