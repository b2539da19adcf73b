/*
 * Turns an ordered list of drawer slot heights into the form the configurator uses. Each drawer
 * becomes its cumulative end position, and the camera count is fixed by the chosen camera system.
 * LogInfo renders these values as one line of text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDevice.Hardware.CameraBoard;

namespace ToolControlDevice.Hardware.Toolbox.Configuration
{
    /// <summary>
    /// Simple data class that holds the slot configuration, and provides methods to convert the data to the hardware format 
    /// </summary>
    public class ConfigurationSelectionData
    {
        public CameraSystemConfigurations CameraConfig { get; }
        public int NumDrawers { get; }
        public byte[] DrawerPositionsOneIndexed { get; }
        public int NumCameras { get; }

        /// <summary>
        /// drawerSlotHeights is enumerated twice, once by Count and once by foreach, so it must
        /// yield the same items both times. An empty sequence gives zero drawers and an empty
        /// array.
        /// </summary>
        public ConfigurationSelectionData(CameraSystemConfigurations cameraConfig, IEnumerable<int> drawerSlotHeights)
        {
            CameraConfig = cameraConfig;
            // Any configuration other than four or six cameras throws NotSupportedException.
            switch (CameraConfig)
            {
                case CameraSystemConfigurations.FourCameraSystem:
                    NumCameras = 4;
                    break;
                case CameraSystemConfigurations.SixCameraSystem:
                    NumCameras = 6;
                    break;
                default:
                    throw new NotSupportedException();
            }

            var total = 0;
            NumDrawers = drawerSlotHeights.Count();
            DrawerPositionsOneIndexed = new byte[NumDrawers];
            var i = 0;
            // Each entry is a running total. For example, heights 2,1,1,1,2,2,2,3 become positions
            // 2,3,4,5,7,9,11,14. The int total is cast to byte per entry.
            foreach (var slotHeight in drawerSlotHeights)
            {
                total += slotHeight;
                DrawerPositionsOneIndexed[i++] = (byte) total;
            }
        }

        public string LogInfo()
        {
            // Example output: "NumCameras: 4, NumDrawers: 8, DrawerPositionsOneIndexed:
            // 2,3,4,5,7,9,11,14".
            return $"{nameof(NumCameras)}: {NumCameras}, {nameof(NumDrawers)}: {NumDrawers}, {nameof(DrawerPositionsOneIndexed)}: {string.Join(",", DrawerPositionsOneIndexed)}";
        }
    }
}
