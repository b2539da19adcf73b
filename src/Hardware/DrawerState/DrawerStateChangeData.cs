using Common;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.DrawerState
{
    public class DrawerStateChangeData
    {
        public int DrawerNumber { get; }
        public bool IsOpen { get; }

        public bool IsGoodScan { get; }

        public int LastLineSeen { get; }

        /// <summary>
        /// A first byte of zero means a closed record: scan flag, 0-based drawer, then a 16-bit
        /// little-endian line number, five bytes in all. A non-zero first byte means open, and that
        /// byte is the drawer number with no +1 added.
        /// </summary>
        public DrawerStateChangeData(byte[] payload)
        {
            int idx = 0;

            byte drawerState = payload[idx++];
            if (0 == drawerState)
            {
                // A zero byte means a good scan.
                IsGoodScan = (0 == payload[idx++]);
                DrawerNumber = payload[idx++] + 1;    // Add 1 for 1-based-ness

                LastLineSeen = payload[idx++];
                LastLineSeen |= payload[idx++] << 8;
            }
            else
            {
                DrawerNumber = drawerState;
                IsOpen = true;
            }
        }

        public DrawerStateChangeData(int drawerNumber, bool isOpen, bool isGoodScan, int lastLineSeen = 0)
        {
            DrawerNumber = drawerNumber;
            IsOpen = isOpen;
            IsGoodScan = isGoodScan;
            LastLineSeen = lastLineSeen;
        }

        /// <summary>
        /// Starts as closed with drawer 0 until the first event arrives.
        /// </summary>
        public DrawerStateChangeData()
        {
            IsOpen = false;
            IsGoodScan = false;
            LastLineSeen = 0;
            DrawerNumber = 0;
        }

        public string LogInfo()
        {
            return IsOpen
                ? $"{nameof(DrawerNumber)} {DrawerNumber} open"
                : $"{nameof(DrawerNumber)} {DrawerNumber} closed. {nameof(IsGoodScan)} = {IsGoodScan} {nameof(LastLineSeen)} = {LastLineSeen} from back.";
        }
    }
}
