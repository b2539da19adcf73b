namespace ToolControlSystem.Enums
{
    /// <summary>Which batteries a battery configuration has.</summary>
    public static class BatteryControlConfigExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>True when the configuration has a UPS slot battery.</summary>
        public static bool HasUPS(this BatteryControlConfig config)
        {
            return config == BatteryControlConfig.UpsOnly || config == BatteryControlConfig.Hybrid;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>True when the configuration has external (non-UPS) batteries.</summary>
        public static bool HasExternalBatteries(this BatteryControlConfig config)
        {
            return config == BatteryControlConfig.BatteryOnly || config == BatteryControlConfig.Hybrid;
        }
    }
}
