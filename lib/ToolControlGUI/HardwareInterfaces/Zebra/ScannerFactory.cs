using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Common;
using Microsoft.Practices.Composite.Events;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI.HardwareInterfaces.Zebra
{
    /// <summary>
    /// Finds and opens the Zebra scanners. A scanner's serial port is taken from the app settings
    /// (ZebraHandheldScannerPort, ZebraDropChuteScannerPort) or else found among the serial ports
    /// of Zebra USB devices (vendor 05E0); each port is used by one scanner at a time. Without a
    /// scanner (a machine without the device) it logs that none was found and throws.
    /// </summary>
    public static class ScannerFactory
    {
        public const string HandheldPortSetting = "ZebraHandheldScannerPort";
        public const string DropChutePortSetting = "ZebraDropChuteScannerPort";

        private const string ZEBRA_USB_VENDOR = "VID_05E0";

        private static readonly HashSet<string> sPortsInUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly object sLockObject = new object();

        //---------------------------------------------------------------------------------------------
        /// <summary>The hand-held scanner: each barcode it reads is published as a scanner-gun scan.</summary>
        public static IDisposable HandheldScanner(IEventAggregator eventManager)
        {
            return Open(HandheldPortSetting, ConditionLocations.HandleEmployeeLogin, barcode =>
            {
                var scan = new UserScanData(barcode, UserScanSources.ScannerGun);
                Log.Write("Handheld scan: " + scan.LogInfo());
                eventManager.GetEvent<UserScanReceivedEvent>().Publish(scan);
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The drop chute's fixed scanner, reporting each barcode to the callback.</summary>
        public static Zebra DropChuteScanner(Action<string> onBarcodeScanned)
        {
            return Open(DropChutePortSetting, ConditionLocations.DropChuteController, onBarcodeScanned);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Frees a port when its scanner closes.</summary>
        internal static void Release(string portName)
        {
            lock (sLockObject)
            {
                sPortsInUse.Remove(portName);
            }
        }

        //---------------------------------------------------------------------------------------------
        private static Zebra Open(string portSetting, ConditionLocations location, Action<string> barcodeCallback)
        {
            lock (sLockObject)
            {
                string configured = ConfigurationManager.AppSettings[portSetting];
                string port = !string.IsNullOrWhiteSpace(configured)
                    ? configured.Trim()
                    : FindZebraPorts().FirstOrDefault(p => !sPortsInUse.Contains(p));
                if (port == null)
                {
                    Log.Write(Log.Type.Warning, $"No Zebra scanner found ({portSetting} not set, no free Zebra serial port)");
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.NotFound, location, "No Zebra scanner found"));
                }
                var scanner = new Zebra(port, barcodeCallback);
                sPortsInUse.Add(port);
                return scanner;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The serial ports of the Zebra USB devices, as Windows names them ("COM5"); none where the devices cannot be listed.</summary>
        private static List<string> FindZebraPorts()
        {
            var ports = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                           $"SELECT Name FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\{ZEBRA_USB_VENDOR}%' AND Name LIKE '%(COM%'"))
                {
                    foreach (ManagementBaseObject device in searcher.Get())
                    {
                        Match match = Regex.Match(device["Name"]?.ToString() ?? string.Empty, @"\((COM\d+)\)");
                        if (match.Success)
                        {
                            ports.Add(match.Groups[1].Value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(Log.Type.Warning, $"Zebra scanners cannot be listed: {ex.Message}");
            }
            return ports.OrderBy(p => p.Length).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
