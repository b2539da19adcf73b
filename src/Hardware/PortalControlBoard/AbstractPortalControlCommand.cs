/*
 * Base class for portal board commands. A subclass supplies its steps through CommandList, and
 * Start passes that list and the command's location to a HardwareCommandQueue run against the
 * given executer. When the queue completes, the result goes first to the callback given to Start
 * and then to the one given at construction. That order lets a board release its own command queue
 * before the caller reacts.
 */
using Common;
using System;
using System.Collections.Generic;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.PortalControlBoard
{
    public abstract class AbstractPortalControlCommand
    {
        private readonly ConditionLocations mLocation;
        private System.Action<ConditionInfo> mQueueCallback;
        private readonly System.Action<ConditionInfo> mCallerCallback;

        protected abstract List<IHardwareCommandProvider> CommandList { get; }

        protected AbstractPortalControlCommand(ConditionLocations location, System.Action<ConditionInfo> callback)
        {
            mCallerCallback = callback;
            mLocation = location;
        }

        public void Start(IHardwareCommandExecuter hardware, System.Action<ConditionInfo> finishedCallback = null)
        {
            mQueueCallback = finishedCallback;
            var queue = new HardwareCommandQueue(hardware, mLocation, CommandList);
            queue.Start(OnCommandQueueCompleted);
        }

        private void OnCommandQueueCompleted(ConditionInfo result)
        {
            mQueueCallback?.Invoke(result);
            mCallerCallback?.Invoke(result);
        }
    }
}
