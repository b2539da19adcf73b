using System;

namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// A bootloader's answer to a boot status request (BootloaderStatusResponse, or
    /// <c>ACK | REQUEST_BOOT_STATUS</c> from the lock board PI; a camera also sends it unasked as
    /// BootloaderStatus when it falls back into its bootloader). Payload, 7 bytes, little-endian:
    /// <c>[bootMode, versionLo, versionHi, storedLo, storedHi, calculatedLo, calculatedHi]</c> —
    /// the boot mode (<see cref="BootModeStatusValues"/>), the firmware version, the checksum
    /// stored with the image and the checksum the bootloader calculated over it. Longer payloads
    /// are accepted; the extra bytes are ignored.
    /// </summary>
    public class BootStatusResponse
    {
        private const int PAYLOAD_LENGTH = 7;

        /// <summary>Boot mode byte. Any value other than the named one means not waiting in the bootloader.</summary>
        public enum BootModeStatusValues : byte
        {
            /// <summary>Waiting in the bootloader (entered by software request): can be programmed or told to execute.</summary>
            SOFTWARE_BOOT = 0x01,
            inBootMode = SOFTWARE_BOOT,
            BOOT_MODE = SOFTWARE_BOOT,
        }

        public BootModeStatusValues BootModeStatus { get; }
        public ushort Version { get; }
        public ushort StoredChecksum { get; }
        public ushort CalculatedChecksum { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads a boot status payload; throws ArgumentException when it is shorter than 7 bytes.</summary>
        public BootStatusResponse(byte[] payload)
        {
            if (payload == null || payload.Length < PAYLOAD_LENGTH)
            {
                throw new ArgumentException($"Boot status payload needs {PAYLOAD_LENGTH} bytes, got {payload?.Length ?? 0}", nameof(payload));
            }

            BootModeStatus = (BootModeStatusValues)payload[0];
            Version = (ushort)(payload[1] | payload[2] << 8);
            StoredChecksum = (ushort)(payload[3] | payload[4] << 8);
            CalculatedChecksum = (ushort)(payload[5] | payload[6] << 8);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>One line for the log.</summary>
        public string LogInfo()
        {
            return $"Boot status: mode {BootModeStatus} version 0x{Version:X4} stored checksum 0x{StoredChecksum:X4} calculated checksum 0x{CalculatedChecksum:X4}";
        }
    }
}
