/*
 * Drives every Pololu Simple Motor Controller G2 found on the system as one motor, giving all of
 * them the same signed speed. Init must run first: it enumerates and wraps the connected devices
 * and stores the callback. Go fires that callback 5 seconds after each fully successful command,
 * and a failed command throws instead. Dispose releases each device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Common.Timers;
using Common;
using Pololu.SimpleMotorControllerG2;

namespace ToolControlDevice.Hardware.DropChute.Pololu
{
    public class G218V15 : IMotorController, IDisposable
    {
        /// <summary>
        /// Returns the number of connected controllers; with 0, commands act on an empty list,
        /// succeed and still call back.
        /// </summary>
        public int Init(Action<bool> commandCallback)
        {
            mCommandCallback = commandCallback;
            var devices = Smc.getConnectedDevices();
            mDevices = devices.Select(d => new Smc(d)).ToList();
            return devices.Count();
        }

        public void Forward(uint percentOfMaxSpeed = MAX_PERCENT_OF_MAX_SPEED)
        {
            Go(percentOfMaxSpeed , inReverse: false);
        }

        public void Reverse(uint percentOfMaxSpeed = MAX_PERCENT_OF_MAX_SPEED)
        {
            Go(percentOfMaxSpeed , inReverse: true);
        }

        public void Stop()
        {
            Go(percentOfMaxSpeed: 0, inReverse: false);
        }
        
        private void Go(uint percentOfMaxSpeed, bool inReverse)
        {
            // Scales the percentage to the controller range and clamps it: 50 gives
            // round(3200*50/100)=1600, reverse 50 gives -1600, and 150 is capped at 3200.
            var speed = (inReverse ? -1 : 1) * Math.Max(0, Math.Min(MAX_SPEED, Math.Round(MAX_SPEED * percentOfMaxSpeed / (double)MAX_PERCENT_OF_MAX_SPEED)));

            var success = true;
            try
            {
                foreach (var device in mDevices)
                {
                    try
                    {
                        device.resume();
                        device.setSpeed((short)speed);
                    }
                    catch (Exception e)
                    {
                        Log.Write(e);
                        success = false;
                        // During a non-zero command one failure stops all controllers and ends the
                        // loop; during a stop the remaining devices are still tried.
                        if (speed != 0)
                        {
                            foreach (var other in mDevices)
                            {
                                try
                                {
                                    other.resume();
                                    other.setSpeed(0);
                                }
                                catch (Exception stopError)
                                {
                                    Log.Write(stopError);
                                }
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Also reached when Init has not run, because iterating a null device list throws.
                Log.Write(e);
                success = false;
            }

            if (success)
            {
                if (mCommandCallback is not null)
                {
                    // The callback is delayed 5 seconds on a one-shot timer that disposes itself
                    // before reporting true; it is never called with false.
                    Task.Run(() => new OneShotTimer(timer =>
                    {
                        timer.Dispose();
                        mCommandCallback(true);
                    }, timeoutMs: 5000).Start());
                }
            }
            else
            {
                throw new Exception("Hardware communication failure");
            }
        }
        
        private Action<bool> mCommandCallback;

        public void Dispose()
        {
            mDevices?.ForEach(d =>
            {
                try
                {
                    d.Dispose();
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }
            });
        }

        private List<Smc> mDevices;
        
        private const int MAX_SPEED = 3200; //speed between -MAX_SPEED and + MAX_SPEED
        private const uint MAX_PERCENT_OF_MAX_SPEED = 100;
    }
}
