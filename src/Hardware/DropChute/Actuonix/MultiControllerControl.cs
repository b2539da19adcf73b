/*
 * Drives every attached actuator together as one motor. Each operation opens each device in turn,
 * applies the same request and closes it again, so no handle is held between calls and Dispose has
 * nothing to release. Forward moves to 100 percent of stroke and Reverse to 0, and any speed other
 * than 100 is rejected.
 */
using System;
using System.Threading.Tasks;
using Common;

namespace ToolControlDevice.Hardware.DropChute.Actuonix
{
    public class MultiControllerControl : IMotorController
    {
        private readonly double mTargetAccuracyPercentage;
        private int mDeviceCnt;
        private Action<bool> mCommandCallback = null;
        /// <summary>
        /// The accuracy the last device replied with in Init; it stays 0 if no device was found.
        /// </summary>
        private int mActualAccuracy;

        public MultiControllerControl(double targetAccuracyPercentage)
        {
            mTargetAccuracyPercentage = targetAccuracyPercentage;
        }

        public int Init(Action<bool> commandCallback)
        {
            mCommandCallback = commandCallback;
            mDeviceCnt = LinearActuatorController.GetDeviceCount();

            // Set the accuracy based on percentage for all controllers
            if (0 < mDeviceCnt)
            {
                DoForAll((c) =>
                {
                    mActualAccuracy = c.SetAccuracy(mTargetAccuracyPercentage);
                });
            }
            return mDeviceCnt;
        }

        public void Dispose()
        {
        }

        public void Forward(uint percentOfMaxSpeed = 100)
        {
            SetPositionAndVerify(100, mCommandCallback, percentOfMaxSpeed);
        }

        public void Reverse(uint percentOfMaxSpeed = 100)
        {
            SetPositionAndVerify(0.0, mCommandCallback, percentOfMaxSpeed);
        }

        public void Stop()
        {
            // Sends nothing to the devices; it only reports success on a background task.
            Task.Run(() => { mCommandCallback?.Invoke(true); });
        }

        private void SetPositionAndVerify(double positionPercentOfStroke, Action<bool> callback, uint percentOfMaxSpeed)
        {
            if (percentOfMaxSpeed != 100)
            {
                throw new NotSupportedException("Speed control not supported");
            }

            // Set the position on all controllers
            var actualTargetPosition = -1;
            DoForAll((c) =>
            {
                // Every device computes the same target, so keeping the last one is enough.
                actualTargetPosition = c.SetPosition(positionPercentOfStroke);
            });

            // Verify the final position in a background thread (if there's a callback)
            if (null != callback)
            {
                // Devices are verified one after another for up to 5000 ms each, and every device
                // is checked even after one fails; the callback gets true only if all settled.
                Task.Run(() => 
                {
                    var allInRange = true;
                    DoForAll((c) =>
                    {
                        allInRange &= c.VerifyPosition(actualTargetPosition, mActualAccuracy, 5000);
                    });
                    callback?.Invoke(allInRange);
                });
            }
        }

        private void DoForAll(Action<LinearActuatorController> action)
        {
            for (var i = 0; i < mDeviceCnt; ++i)
            {
                using (var c = new LinearActuatorController(i))
                {
                    action.Invoke(c);
                }
            }
        }
    }



}
