/*
 * Builds the input listeners used for login scans, hands each one the event manager, and keeps
 * them in ListenerList so Dispose can release each one and then empty the list.
 */
using System;
using System.Collections.Generic;
using Common;
using ToolControlGUI;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.HardwareInterfaces.Zebra;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Login
{
    public class LogInScanManager : ILogInScanManager, IDisposable
    {
        // Interfaces to wait for valid hardware scan data
        public List<IDisposable> ListenerList { get; }

        public LogInScanManager(IDisplayManagerInfo info, WcfDeviceParameters deviceParameters, LogInScanRouteRequest initialBlockingRequest = null)
        {
            Log.Write("Creating LogInScanManager");

            ListenerList = new List<IDisposable>();
            // A null parameters object or null service parameters also differs from KeyboardOnly,
            // so the badge reader is still added, with secondary reader id -1.
            if (deviceParameters?.ServiceParameters?.CardScannerConfig != CardScannerConfig.KeyboardOnly)
                ListenerList.Add(new RFIDeasBadgeScanner(info.EventManager, deviceParameters?.SecondaryBadgeReaderDeviceID ?? -1));

            ListenerList.Add(new KeyboardListener(info.EventManager));

            try
            {
                // If creating the handheld scanner throws, the error is logged and the other
                // listeners stay.
                ListenerList.Add(ScannerFactory.HandheldScanner(info.EventManager));
            }
            catch (Exception e)
            {
                Log.Write($"Zebra scanner failed: {e.Message}");
            }
        }

        public void Dispose()
        {
            foreach (var listener in ListenerList)
            {
                // A separate try for each listener means one failing Dispose does not skip the
                // rest.
                try
                {
                    listener.Dispose();
                }
                catch (Exception e)
                {
                    Log.Write(e);
                }
            }

            ListenerList.Clear();
        }
    }
}
