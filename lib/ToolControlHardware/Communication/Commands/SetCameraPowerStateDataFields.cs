namespace ToolControlHardware.Communication.Commands
{
    /// <summary>Payload fields of SET_CAMERA_POWER_STATE: <c>[mode, target slot or 0xFF for all]</c>.</summary>
    public static class SetCameraPowerStateDataFields
    {
        /// <summary>First payload byte.</summary>
        public enum SetCameraPowerStateMode : byte
        {
            On = 0x02,
            Off = 0x03,
        }
    }
}
