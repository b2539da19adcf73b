namespace ToolControlHardware.Communication.Commands
{
    /// <summary>
    /// Addressing fields of an SMBus register read on the battery boards: which charger circuit
    /// and which of its two battery positions.
    /// </summary>
    public static class GetSmbRegister
    {
        /// <summary>Charger circuit; each serves two battery slots (1-2, 3-4, 5-6). Reserved: the UPS slot.</summary>
        public enum ChargeCircuit : byte
        {
            Reserved = 0,
            ChargerCircuit1 = 1,
            ChargerCircuit2 = 2,
            ChargerCircuit3 = 3,
        }

        /// <summary>Battery on the circuit: A for odd slots, B for even slots.</summary>
        public enum SmbTargetDevices : byte
        {
            BatteryA = 0,
            BatteryB = 1,
        }
    }
}
