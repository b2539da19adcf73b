// Test hook for the Pololu.SimpleMotorControllerG2 stand-in (not part of the Pololu library, which
// no package registry serves). Smc.getConnectedDevices lists only the controllers plugged in here,
// so a test decides how many motor controllers the program finds. Written for this program's calls
// (src/Hardware/DropChute/Pololu/G218V15.cs).

using System.Collections.Generic;
using System.Linq;

namespace Pololu.SimpleMotorControllerG2
{
    /// <summary>
    /// Test hook: a Simple Motor Controller G2 "on USB" for the stand-in Smc. It starts with its
    /// safe-start stop on and its motor stopped, and shows what the program set.
    /// </summary>
    public class SmcTestDevice
    {
        /// <summary>The largest speed magnitude the controller takes.</summary>
        internal const short MAX_SPEED = 3200;

        private static readonly List<SmcTestDevice> mPluggedIn = new List<SmcTestDevice>();

        private readonly object mLock = new object();
        private bool mSafeStartActive = true;
        private short mTargetSpeed;

        //----------------------------------------------------------------------------------------

        /// <summary>Makes a controller with the given serial number, not yet plugged in.</summary>
        public SmcTestDevice(string serialNumber)
        {
            SerialNumber = serialNumber;
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Connects the controller: getConnectedDevices lists it from now on.</summary>
        public static void PlugIn(SmcTestDevice device)
        {
            lock (mPluggedIn)
            {
                if (!mPluggedIn.Contains(device))
                {
                    mPluggedIn.Add(device);
                }
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Disconnects the controller: it leaves the list, and calls on an open Smc for it throw.</summary>
        public static void Unplug(SmcTestDevice device)
        {
            lock (mPluggedIn)
            {
                mPluggedIn.Remove(device);
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The controllers plugged in now, in plug-in order.</summary>
        internal static List<SmcTestDevice> GetPluggedIn()
        {
            lock (mPluggedIn)
            {
                return mPluggedIn.ToList();
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The controller's serial number.</summary>
        public string SerialNumber { get; }

        //----------------------------------------------------------------------------------------

        /// <summary>Whether the controller is plugged in.</summary>
        public bool IsPluggedIn
        {
            get
            {
                lock (mPluggedIn)
                {
                    return mPluggedIn.Contains(this);
                }
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Whether the safe-start stop holds the motor (true until resume).</summary>
        public bool SafeStartActive
        {
            get
            {
                lock (mLock)
                {
                    return mSafeStartActive;
                }
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The speed last given to setSpeed, -3200 to 3200.</summary>
        public short TargetSpeed
        {
            get
            {
                lock (mLock)
                {
                    return mTargetSpeed;
                }
            }
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The speed the motor is driven at: the target speed, or 0 while the safe-start stop holds it.</summary>
        public short Speed
        {
            get
            {
                lock (mLock)
                {
                    return mSafeStartActive ? (short)0 : mTargetSpeed;
                }
            }
        }

        //----------------------------------------------------------------------------------------

        internal void Resume()
        {
            lock (mLock)
            {
                mSafeStartActive = false;
            }
        }

        //----------------------------------------------------------------------------------------

        internal void SetTargetSpeed(short speed)
        {
            lock (mLock)
            {
                mTargetSpeed = speed;
            }
        }
    }
}
