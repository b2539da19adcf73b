// Stand-in for Pololu.SimpleMotorControllerG2 (the USB library of the Pololu Simple Motor
// Controller G2), which no package registry serves. Written only from how this program calls it
// (src/Hardware/DropChute/Pololu/G218V15.cs). It reaches no USB: getConnectedDevices lists only the
// controllers a test has plugged in through SmcTestDevice (see SmcTestDevice.cs), so on a machine
// without a test it is empty.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Pololu.SimpleMotorControllerG2
{
    /// <summary>
    /// One entry of the list of connected controllers, used to open it.
    /// </summary>
    public class DeviceListItem
    {
        /// <summary>Makes the entry for the given device.</summary>
        internal DeviceListItem(SmcTestDevice device)
        {
            Device = device;
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The device this entry names.</summary>
        internal SmcTestDevice Device { get; }
    }

    /// <summary>
    /// An open connection to one Simple Motor Controller G2.
    /// </summary>
    public class Smc : IDisposable
    {
        private readonly SmcTestDevice mDevice;
        private bool mDisposed;

        //----------------------------------------------------------------------------------------

        /// <summary>Opens the controller the entry names; throws if it is no longer connected.</summary>
        public Smc(DeviceListItem deviceListItem)
        {
            if (deviceListItem == null)
            {
                throw new ArgumentNullException(nameof(deviceListItem));
            }
            mDevice = deviceListItem.Device;
            RequireConnected();
        }

        //----------------------------------------------------------------------------------------

        /// <summary>The controllers connected now (none without a test's SmcTestDevice).</summary>
        public static List<DeviceListItem> getConnectedDevices()
        {
            return SmcTestDevice.GetPluggedIn().Select(d => new DeviceListItem(d)).ToList();
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Clears the safe-start stop, so the motor follows setSpeed.</summary>
        public void resume()
        {
            RequireConnected();
            mDevice.Resume();
        }

        //----------------------------------------------------------------------------------------

        /// <summary>
        /// Sets the target speed, -3200 (full reverse) to 3200 (full forward); the controller limits
        /// larger values to that range. While the safe-start stop is on, the motor stays stopped.
        /// </summary>
        public void setSpeed(short speed)
        {
            RequireConnected();
            mDevice.SetTargetSpeed((short)Math.Max(-SmcTestDevice.MAX_SPEED, Math.Min(SmcTestDevice.MAX_SPEED, (int)speed)));
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Closes the connection; the controller keeps its last speed.</summary>
        public void Dispose()
        {
            mDisposed = true;
        }

        //----------------------------------------------------------------------------------------

        /// <summary>Throws if this connection is closed or the controller is unplugged.</summary>
        private void RequireConnected()
        {
            if (mDisposed)
            {
                throw new ObjectDisposedException(nameof(Smc));
            }
            if (!mDevice.IsPluggedIn)
            {
                throw new Exception($"The Simple Motor Controller {mDevice.SerialNumber} is not connected.");
            }
        }
    }
}
