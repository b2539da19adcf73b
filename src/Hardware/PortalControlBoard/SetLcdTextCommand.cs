/*
 * Builds the steps that write text to the portal board's LCD of four lines by twenty characters.
 * The text can be preceded by clear, numpad-enable and field-hide control bytes, and it is encoded
 * as ASCII. It is split so no frame carries more than 40 data bytes. Each frame gets its own
 * acknowledged send request, and no poll follows.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.PortalControlBoard
{
    public class SetLcdTextCommand : AbstractPortalControlCommand
    {
        public const int LCD_NUM_LINES = 4;           
        public const int LCD_CHARS_PER_LINE = 20;                               
        
        public SetLcdTextCommand(string text, bool clearDisplay = true, bool enableNumPad = false, 
                                 bool enableDisplayHide=false, Action<ConditionInfo> callback = null)
            :base(ConditionLocations.CbiSetLcdTextCommand, callback)
        {
            // At most 80 characters fit; longer text throws before any step is built.
            if (text.Length > LCD_NUM_LINES * LCD_CHARS_PER_LINE)
            {
                throw new ArgumentException($"Text length {text.Length} exceeds maximum LCD buffer size of {LCD_NUM_LINES * LCD_CHARS_PER_LINE}");
            }

            const int TIMEOUT = 2000;
            // Control bytes and text share this limit, so up to three text characters move into
            // a later frame.
            const int MAX_PACKET_SIZE = 40;
            // The count starts from the encoded byte count and then adds one for each enabled
            // control byte.
            byte[] messageBuffer = Encoding.ASCII.GetBytes(text);
            int numBytes = messageBuffer.Length;

            if (enableDisplayHide)
            {
                numBytes += 1;
            }
            if (clearDisplay)
            {
                numBytes += 1;
            }
            if (enableNumPad)
            {
                numBytes += 1;
            }
            // A message over 40 bytes is sent as frames of up to 40 bytes, each preceded by its
            // own send request.
            int sendSize = numBytes > MAX_PACKET_SIZE ? MAX_PACKET_SIZE : numBytes;
            int leftover = numBytes - sendSize;

            byte[] lcdMessage = new byte[sendSize];
            int off = 0;
            // Control bytes go in the fixed order clear, numpad, hide, and only in the first
            // frame, ahead of the text.
            if (clearDisplay)
            {
                lcdMessage[off++] = HardwareInterface.CLEAR_LCD;
            }
            if (enableNumPad)
            {
                lcdMessage[off++] = HardwareInterface.ENABLE_NUM_PAD;
            }
            if (enableDisplayHide)
            {
                lcdMessage[off++] = HardwareInterface.FIELD_HIDE_MODE;
            }
            // For 80 characters with clear and numpad enabled, numBytes is 82. The first frame
            // then holds 2 control bytes and 38 characters, leaving 42 bytes.
            Array.Copy(messageBuffer,0,lcdMessage,off,sendSize-off);

            // With empty text and no options, a frame with no data bytes is still sent.
            CommandList = new List<IHardwareCommandProvider>
            {
                new RequestCommand(true, TIMEOUT),
                new SendCommand(lcdMessage, TIMEOUT),
            };

            int textOff = sendSize - off;
            // Continuing that example, the loop adds a 40-byte frame for characters 38 to 77 and a
            // 2-byte frame for characters 78 and 79.
            while (leftover > 0)
            {
                int chunk = leftover > MAX_PACKET_SIZE ? MAX_PACKET_SIZE : leftover;
                byte[] message2 = new byte[chunk];
                // Each further frame resumes at the first text byte not yet sent.
                Array.Copy(messageBuffer,textOff,message2,0,chunk);
                textOff += chunk;
                leftover -= chunk;
                CommandList.Add(new RequestCommand(true, TIMEOUT));
                CommandList.Add(new SendCommand(message2, TIMEOUT));
            }
        }

        protected override List<IHardwareCommandProvider> CommandList { get; }
    }
}
