using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One battery slot of a device: the UPS battery (UpsSlot, slot 1) or an external battery
    /// (slots 1 to 6), with what the battery last reported. The Batteries table keeps one row per
    /// location, UPS flag and slot.
    /// </summary>
    [DataContract]
    public class WcfBattery
    {
        /// <summary>SBS ChargingStatus fault bits: precharge and fast-charge timeouts, over-charge voltage, current and capacity, low-voltage charge stop.</summary>
        private const int CHARGING_STATUS_FAULT_BITS = 0x003F;
        /// <summary>The over-charge faults (voltage, current, capacity), which clear once the battery has been discharged.</summary>
        private const int CHARGING_STATUS_OVERCHARGE_BITS = 0x000E;
        private const int FIRST_SLOT = 1;
        private const int LAST_EXTERNAL_SLOT = 6;

        private int? mSafetyStatus;
        private int? mChargingStatus;
        private bool mSafetyStatusPending;
        private bool mChargingStatusPending;

        [DataMember] public int LocationId { get; set; }
        [DataMember] public int Slot { get; set; }
        [DataMember] public bool UpsSlot { get; set; }
        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public BatteryState BatteryState { get; set; }
        /// <summary>Remaining charge, in the battery's own unit (mAh).</summary>
        [DataMember] public int ChargeLevel { get; set; }
        /// <summary>Full charge capacity, in the same unit as <see cref="ChargeLevel"/>.</summary>
        [DataMember] public int ChargeCapacity { get; set; }
        [DataMember] public DateTime ManufacturingDate { get; set; }
        [DataMember] public double TemperatureDegF { get; set; }
        /// <summary>SBS SafetyStatus register (0x51); null until read.</summary>
        [DataMember] public int? SafetyStatus
        {
            get => mSafetyStatus;
            set
            {
                mSafetyStatus = value;
                mSafetyStatusPending = false;
            }
        }
        /// <summary>SBS ChargingStatus register (0x55); null until read.</summary>
        [DataMember] public int? ChargingStatus
        {
            get => mChargingStatus;
            set
            {
                mChargingStatus = value;
                mChargingStatusPending = false;
            }
        }
        /// <summary>UTC time of the last report from the battery.</summary>
        [DataMember] public DateTime LastUpdatedTime { get; set; }

        /// <summary>Charge as a percentage of capacity; 0 when the capacity is unknown.</summary>
        public int ChargePercentage => ChargeCapacity <= 0 ? 0 : (int)Math.Round(100.0 * ChargeLevel / ChargeCapacity);

        /// <summary>A battery that is present reports a charge fault in its ChargingStatus register.</summary>
        public bool HasChargeError => IsPresent && ((ChargingStatus ?? 0) & CHARGING_STATUS_FAULT_BITS) != 0;

        /// <summary>A battery that is present reports a safety condition in its SafetyStatus register.</summary>
        public bool HasSafetyError => IsPresent && (SafetyStatus ?? 0) != 0;

        /// <summary>The charge fault is an over-charge one, which discharging the battery clears.</summary>
        public bool CanClearChargeErrorByDischarging => IsPresent && ((ChargingStatus ?? 0) & CHARGING_STATUS_OVERCHARGE_BITS) != 0;

        private bool IsPresent => BatteryState != BatteryState.UnknownNotPresent && BatteryState != BatteryState.NotPresent &&
                                  BatteryState != BatteryState.N_A && BatteryState != BatteryState.Empty;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// What makes this battery's report unusable; empty when it is usable. A battery with no
        /// serial number (an empty slot, or one whose report failed) or a slot out of range is
        /// unusable.
        /// </summary>
        public List<string> Validate()
        {
            var problems = new List<string>();
            if (string.IsNullOrWhiteSpace(SerialNumber))
            {
                problems.Add($"{(UpsSlot ? "UPS " : "")}slot {Slot}: no serial number");
            }
            if (Slot < FIRST_SLOT || Slot > (UpsSlot ? FIRST_SLOT : LAST_EXTERNAL_SLOT))
            {
                problems.Add($"{(UpsSlot ? "UPS " : "")}slot {Slot}: slot out of range");
            }
            return problems;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Marks the SafetyStatus and ChargingStatus registers of a battery that is present as due
        /// for reading; each is no longer due once a value for it has been set.
        /// </summary>
        public void PendStatusUpdates()
        {
            mSafetyStatusPending = IsPresent;
            mChargingStatusPending = IsPresent;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A battery that is present still has a status register due since <see cref="PendStatusUpdates"/>.</summary>
        public bool IsStatusUpdatePending()
        {
            return IsPresent && (mSafetyStatusPending || mChargingStatusPending);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>One line with the slot and everything the battery reported.</summary>
        public string LogInfo()
        {
            return $"{(UpsSlot ? "UPS " : "")}slot {Slot}: {nameof(SerialNumber)}={SerialNumber}; {nameof(BatteryState)}={BatteryState}; " +
                   $"{nameof(ChargeLevel)}={ChargeLevel}/{ChargeCapacity} ({ChargePercentage}%); {nameof(TemperatureDegF)}={TemperatureDegF:0.0}; " +
                   $"{nameof(ManufacturingDate)}={ManufacturingDate:yyyy-MM-dd}; {nameof(SafetyStatus)}={SafetyStatus:X4}; " +
                   $"{nameof(ChargingStatus)}={ChargingStatus:X4}; {nameof(LastUpdatedTime)}={LastUpdatedTime:u};";
        }

        //---------------------------------------------------------------------------------------------
        public WcfBattery Clone()
        {
            return (WcfBattery)MemberwiseClone();
        }
    }
}
