/*
 * Checks a battery status for serial number conflicts between present batteries and returns one
 * validation error per conflicting battery, plus a log text in details when any are found. Slots
 * reported as empty are skipped, so they never conflict.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem;

namespace ToolControlDevice.Hardware.BatteryStatus
{
  public static class BatteryControlStatusValidator
  {
    public static List<ValidationError> Validate(this BatteryControlStatus status, out string details)
    {
      List<ValidationError> validationErrors = new List<ValidationError>();

      // Check for conflict between serial numbers.
      List<ToolControlSystem.Wcf.WcfBattery> presentBatteries = status.ValidBatteryStatuses
                                         .Where(b => b.BatteryState != ToolControlSystem.Enums.BatteryState.Empty).ToList();

      foreach (ToolControlSystem.Wcf.WcfBattery battery in presentBatteries)
      {
        // Same serial counts as a conflict only if the slot number or the UPS flag differs, so
        // external slot 1 and UPS slot 1 can still clash. Only the first owner found is reported,
        // so two batteries sharing a serial give two errors, one from each side.
        ToolControlSystem.Wcf.WcfBattery conflictOwner = presentBatteries
                                          .FirstOrDefault(cb => ((cb.Slot != battery.Slot) || (cb.UpsSlot != battery.UpsSlot)) 
                                                                && (cb.SerialNumber == battery.SerialNumber));
        if (conflictOwner != null)
        {
          // Stays empty when neither battery is in the UPS slot.
          string conflictDetails = string.Empty;
          if (battery.UpsSlot)
          {
            conflictDetails += "Item is UPS;";
          }
          if (conflictOwner.UpsSlot)
          {
            conflictDetails += "Conflict owner is UPS;";
          }

          validationErrors.Add(new ValidationError(battery.Slot, ToolControlSystem.Enums.FieldTypes.SerialNumber, conflictOwner.Slot, battery.SerialNumber, conflictDetails));
        }
      }

      // Left null when the list is empty, so callers should check the list's count rather than the
      // string.
      details = null;
      if (validationErrors.Count != 0)
      {
        details = "INVALID BATTERY STATUS:" + Environment.NewLine + status.LogInfo(null) + Environment.NewLine + string.Join(Environment.NewLine, validationErrors.Select(e => e.LogInfo()));
      }


      return validationErrors;
    }
  }
}
