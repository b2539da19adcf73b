namespace ToolControlDevice.Hardware.BatteryStatus
{
  public static class BatteryConstants
  {
    public const int NUMBER_OF_EXTERNAL_BATTERY_SLOTS = 6;
    public const int NUMBER_OF_UPS_SLOTS = 1;
    public const int NUMBER_CHARGER_CIRCUITS = 3;

    public const int SOUND_NAG_DURATION_MINIMUM = 30;

    /// <summary>
    /// Returns the number of seconds the tool should wait before playing the battery low SOUND alarm
    /// when tool is under UPS only power conditions.
    /// </summary>
    /// <param name="chargePercentage">UPS battery charge proportional to max capacity (0-100)</param>
    /// <returns></returns>
    public static int UPSOnlySoundNagDuration(int chargePercentage)
    {
      // This initial value is always overwritten by one of the branches below.
      int maxUPSChargeDurationSeconds = SOUND_NAG_DURATION_MINIMUM;

      // The closer we get to 50% let the user know more frequently.
      if (chargePercentage < 50)
      {
        maxUPSChargeDurationSeconds = SOUND_NAG_DURATION_MINIMUM;
      }
      else if (chargePercentage < 60)
      {
        maxUPSChargeDurationSeconds = 60;
      }
      else if (chargePercentage < 70)
      {
        maxUPSChargeDurationSeconds = 120;
      }
      else
      {
        maxUPSChargeDurationSeconds = 180;
      }

      return maxUPSChargeDurationSeconds;
    }

    /// <summary>
    /// Returns the number of seconds the tool should wait before playing the battery low SOUND alarm
    /// when tool is under external battery power conditions.
    /// </summary>
    /// <param name="maxCharge">External battery charge proportional to their max capacity (0-2052)</param>
    /// <returns></returns>
    public static int ExternalBatteriesSoundNagDuration(int maxCharge)
    {
      // Since external batteries can provide some amount of support with an internal battery dying, reduce the amount of annoyance
      // by waiting for longer before nagging or playing sounds.
      // Max charge is between 0-2052
      if (maxCharge >= 1500)
      {
        return 120;
      }
      else
      {
        return 60;
      }
    }

    /// <summary>
    /// Values are on the same charge scale as maxCharge, yet Warning (2100) sits above its stated
    /// 2052 maximum.
    /// </summary>
    public enum ExternalBatteryLevels
    {
      Warning = 2100,
      CriticalWarning = 1500,
      Shutdown = 1200,
      CriticalShutdown = 800,
    }

    public enum UPSBatteryLevels
    {
      /// <summary>
      /// Compared against the UPS charge percentage (0-100).
      /// </summary>
      Shutdown = 40,
      CriticalShutdown = 25,
    }
  }
}
