/*
 * Parses one ASCII reply line, trimmed of surrounding whitespace such as the carriage return, and
 * when it reads "<Door Open Latch n>" or "<Door Closed Latch n>" raises DoorStateChangedEvent with
 * n and true for open or false for closed.
 */
using System;
using System.Text;

namespace ToolControlDevice.Hardware.CbiBoard
{
    public class DoorStateChangeEventProvider : ToolKiosk.IFxDoorStateChangeProvider
    {
        public event Action<int, bool> DoorStateChangedEvent;

        public void CheckResponseForDoorStateChanged(byte[] payload)
        {
            var line = Encoding.ASCII.GetString(payload).Trim();
            if(line.StartsWith("<Door"))
            {
                // example:
                // <Door Closed Latch 127>
                // <Door Open Latch 127>
                var pieces = line.Split(new []{" "}, StringSplitOptions.None);
                // Exactly four space-separated parts are required, and the closing '>' is stripped
                // before parsing, so "127>" yields 127; any other shape raises nothing.
                if (pieces.Length == 4 && pieces[2] == "Latch" &&
                    int.TryParse(pieces[3].TrimEnd('>'), out int latchAddress))
                {
                    if (pieces[1] == "Open")
                    {
                        DoorStateChangedEvent?.Invoke(latchAddress, true);
                    }
                    else if(pieces[1] == "Closed")
                    {
                        DoorStateChangedEvent?.Invoke(latchAddress, false);
                    }

                }
            }
        }
    }
}
