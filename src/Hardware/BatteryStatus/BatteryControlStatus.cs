/*
 * Holds one snapshot of the battery control system: seven battery records, with index 0 the UPS
 * and indices 1 to 6 the external slots, plus AC presence, firmware and clock registers and three
 * charger-disabled flags. ExtractFromHealthPayload decodes health reports into these fields,
 * writing either shared registers or the record picked by the report's peripheral id. LogInfo and
 * LogInfoShort render the snapshot as text. HasLoggableChange compares it with another snapshot on
 * AC, battery states and charger flags only, and the copy constructor fills a new snapshot with
 * the Clone() of each record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ToolControlHardware.Communication.Commands;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.BatteryStatus
{
    public class BatteryControlStatus
    {
        /// <summary>
        /// Reference clock in hertz that ClockSpeed multiplies by the low 12 bits of
        /// SystemClockRegister.
        /// </summary>
        private const uint CLK_FREQ_BASE = 32768;
        /// <summary>
        /// Width of each data cell in LogInfo's table; every cell is right-aligned to it and
        /// followed by a tab.
        /// </summary>
        private const int COLUMN_SPACING = 12;
        private const int column_1_size = 17;
        private const string DATE_FORMAT = "MM/dd/yyyy";
        private const string TIME_FORMAT = "HH:mm:ss";
        private const string TEMP_FORMAT = "{0:0.0}";

        /// <summary>
        /// Public and writable, but HasUps and HasExternalBatteries are computed from it once in
        /// the constructor, so changing it later does not update them.
        /// </summary>
        public BatteryControlConfig Config;

        #region Public Readonly Fields

        /// <summary>
        /// All WCF batteries
        /// </summary>
        public WcfBattery[] BatteryStatuses { get; private set; }

        /// <summary>
        /// Deferred filter over all seven records, keeping those whose Validate() yields an empty
        /// sequence; it is re-run on every enumeration.
        /// </summary>
        public IEnumerable<WcfBattery> ValidBatteryStatuses =>
            BatteryStatuses.Where(b => b.Validate().Count() == 0);

        /// <summary>
        /// UPS Battery - its always in slot one
        /// </summary>
        public WcfBattery UPS_Battery => BatteryStatuses[0];

        /// <summary>
        /// Fixed at construction from Config.HasUPS(); decides whether the UPS record appears in
        /// LogInfo and LogInfoShort.
        /// </summary>
        public bool HasUps { get; }

        public bool HasExternalBatteries { get; }

        // Fields containing information that can be plugged in to WcfBatteryStatus
        public bool AC_Present { get; private set; }

        // register values containing various bit fields or information relevant to development
        public int FirmwareVersion;
        /// <summary>
        /// Raw register from the health report; ClockSpeed splits it into a power-of-two exponent
        /// and a multiplier.
        /// </summary>
        public int SystemClockRegister;

        // this bit vector indicates which of 3 battery control boards has the charger disabled
        public bool[] ChargerDisabled;

        #endregion

        #region Constructors

        /// <summary>
        /// Seeds placeholder records: index 0 is the UPS with Slot 1 and UpsSlot true, indices 1 to
        /// 6 are external with Slot 1 to 6, so Slot alone does not tell the UPS from external slot
        /// 1; UpsSlot does.
        /// </summary>
        public BatteryControlStatus(BatteryControlConfig config) : this(config, false)
        {
            int i = 0;
            for (int j = 0; j < 1; j++)
            {
                BatteryStatuses[i++] = new WcfBattery
                {
                    // default (and wrong) battery state - but this will be overwritten later when first read from hardware
                    BatteryState = BatteryState.UnknownNotPresent,
                    Slot = j + 1,
                    UpsSlot = true
                };
            }
            for (int j = 0; j < 6; j++)
            {
                BatteryStatuses[i++] = new WcfBattery
                {
                    // default (and wrong) battery state - but this will be overwritten later when first read from hardware
                    BatteryState = BatteryState.UnknownNotPresent,
                    Slot = j + 1,
                    UpsSlot = false,
                };
            }
        }

        /// <summary>
        /// Copies the scalar fields and charger flags and replaces each record with clone's Clone()
        /// result, while Config stays the same reference. Every record in clone must be non-null,
        /// since Clone is called on all seven.
        /// </summary>
        public BatteryControlStatus(BatteryControlStatus clone) : this(clone.Config, false)
        {
            this.AC_Present = clone.AC_Present;
            this.FirmwareVersion = clone.FirmwareVersion;
            this.SystemClockRegister = clone.SystemClockRegister;

            for (var i = 0; i < BatteryStatuses.Length; i++)
                BatteryStatuses[i] = clone.BatteryStatuses[i].Clone();
            for(var i = 0; i<ChargerDisabled.Length; i++)
                ChargerDisabled[i] = clone.ChargerDisabled[i];
        }

        /// <summary>
        /// This constructor is used by simulation code
        /// </summary>
        /// <param name="batteries"></param>
        /// <param name="upsBattery"></param>
        /// <param name="pluggedInAc"></param>
        /// <param name="config"></param>
        public BatteryControlStatus(IEnumerable<WcfBattery> batteries, WcfBattery upsBattery, bool pluggedInAc, BatteryControlConfig config)
            : this(config, false)
        {
            AC_Present = pluggedInAc;
            FirmwareVersion = 0x12345678;
            SystemClockRegister = 0x5A5A5A5A;
            BatteryStatuses[0] = upsBattery;

            // Each battery lands at the index equal to its Slot, matching the layout where
            // external slot 1 sits at index 1; indices no supplied battery covers keep their null
            // default.
            foreach (var battery in batteries)
            {
                BatteryStatuses[battery.Slot] = battery;
            }
        }

        /// <summary>
        /// The unused bool only separates this overload from the public config constructor; it
        /// sizes the arrays (seven records, three charger flags) that every other constructor
        /// relies on.
        /// </summary>
        private BatteryControlStatus(BatteryControlConfig config, bool junk)
        {
            this.Config = config;
            HasUps = Config.HasUPS();
            HasExternalBatteries = Config.HasExternalBatteries();

            BatteryStatuses = new WcfBattery[7];
            ChargerDisabled = new bool[3];
        }

        #endregion

        #region Health Report

        /// <summary>
        /// Decodes one report: byte 0 is the peripheral id, then three-byte triplets of a key byte
        /// and a 16-bit little-endian value. Returns true only for BatteryControlBoard1; individual
        /// battery reports and unrecognized ids are still applied but return false, and
        /// BatteryControlBoard2 returns false with nothing applied.
        /// </summary>
        public bool ExtractFromHealthPayload(byte[] payload)
        {
            var index = 0;
            // details of this communication scheme have not been finalized
            // so initially the linux pressure hw, vsm hw and battery status are all lumped
            // together to return information to this device interface
            // as a first step, we want to strip the peripheral id out of the payload
            // and check it for zero, in which case no battery status is included (or any other device)
            // we would then want to subsequently determine which battery status component to direct these
            // health codes to.

            var reportingDevice = (PeripheralIds)payload[index++];

            WcfBattery wcfBattery;
            // A report from the second board is logged as an error and none of its payload is
            // decoded.
            if (reportingDevice == PeripheralIds.BatteryControlBoard2)
            {
                Log.Write(Log.Type.Error, "Unexpected health report for UPS #2 - " + BitConverter.ToString(payload));
                return false;
            
            }
            if (reportingDevice == PeripheralIds.BatteryControlBoard1)
            {
                wcfBattery = UPS_Battery;
            }
            else
            {
                // Battery1 gives index 1, and an id k values above Battery1 gives index k+1.
                // Results outside 0 to 6 leave wcfBattery null, so per-battery codes in this
                // payload are logged rather than stored.
                int wcfBatteryIndex = (int)reportingDevice - (int)PeripheralIds.Battery1 + 1;
                wcfBattery = (wcfBatteryIndex >= 0) && (wcfBatteryIndex < BatteryStatuses.Length)
                    ? BatteryStatuses[wcfBatteryIndex]
                    : null;
            }

            if (wcfBattery != null)
            {
                // Stamped as soon as the source record is known, even if no triplets follow.
                wcfBattery.LastUpdatedTime = DateTime.UtcNow;
            }

            // Continues only while a full triplet remains: for a seven-byte payload index goes 1,
            // 4, 7 and stops, and one or two trailing bytes are left for the check after the loop.
            while (index + 2 < payload.Length)
            {
                var key = (PeripheralHealthCodes)payload[index++];
                ushort value;

                // LSB first
                value = payload[index++];
                value |= (ushort)(payload[index++] << 8);


                // Keys not listed here are skipped silently, their two value bytes already
                // consumed.
                switch (key)
                {
                    case PeripheralHealthCodes.Unused:
                        break;
                    case PeripheralHealthCodes.FirmwareVersion:
                        FirmwareVersion = value;
                        break;
                    case PeripheralHealthCodes.SystemClockRegister:
                        SystemClockRegister = value;
                        break;
                    // The value is shifted right once per slot before
                    // HealthValueLsbitsToBatteryState tests bits 0 and 8, so slot n uses bit n-1
                    // for presence and bit n+7 for discharging, and the UPS ends on bits 6 and 14.
                    // For 0x0103: slot 1 is Discharging, slot 2 Connected, slots 3 to 6 and the
                    // UPS not present.
                    case PeripheralHealthCodes.BatteryStatus:
                        for (int s = 0; s < BatteryStatuses.Length - 1; s++)
                        {
                            BatteryStatuses[s + 1].BatteryState = HealthValueLsbitsToBatteryState(value);
                            value >>= 1;
                        }
                        UPS_Battery.BatteryState = HealthValueLsbitsToBatteryState(value);
                        break;
                    // Bits 0 to 5 set external slots 1 to 6 to Charging over whatever state they
                    // hold, so the result depends on this triplet coming after BatteryStatus; bit
                    // 8 is AC presence and bits 9 to 11 fill ChargerDisabled. For 0x0305: slots 1
                    // and 3 become Charging, AC_Present is true and only ChargerDisabled[0] is
                    // set.
                    case PeripheralHealthCodes.ChgdisBits:
                        int chgdis = value & 0xFF;  // six battery boards
                        for (int i = 0; i < BatteryStatuses.Length - 1; i++)
                        {
                            if ((chgdis & 1) == 1)
                            {
                                BatteryStatuses[i + 1].BatteryState = BatteryState.Charging;
                            }
                            chgdis >>= 1;
                        }

                        AC_Present = (value & 0x0100) != 0;

                        var chgdisUpsBoard = (value >> 9) & 0xFF;  // two UPS battery boards, but last is unused
                        for (int i = 0; i < ChargerDisabled.Length; i++)
                        {
                            ChargerDisabled[i] = (chgdisUpsBoard & 1) == 1;
                            chgdisUpsBoard >>= 1;
                        }
                        break;
                    // The value is tenths of a kelvin: 2982 is 298.2 K, 25.05 C, about 77.1 F.
                    case PeripheralHealthCodes.Temperature:
                        if (wcfBattery == null)
                        {
                            LogUnexpectedHealthCode(key, value);
                            break;
                        }
                        var kelvins = (double)value / 10.0;
                        wcfBattery.TemperatureDegF = (kelvins - 273.15) * 9 / 5 + 32; // convert Kelvins to Fahrenheit
                        break;
                    case PeripheralHealthCodes.ChargeLevel:
                        if (wcfBattery == null)
                        {
                            LogUnexpectedHealthCode(key, value);
                            break;
                        }
                        wcfBattery.ChargeLevel = value;
                        break;
                    case PeripheralHealthCodes.ChargeCapacity:
                        if (wcfBattery == null)
                        {
                            LogUnexpectedHealthCode(key, value);
                            break;
                        }
                        wcfBattery.ChargeCapacity = value;
                        break;
                    // Packed as day in bits 0-4, month in bits 5-8 and years since 1980 in bits
                    // 9-15. A zero day or month, as in a value of 0, makes the DateTime
                    // constructor throw, and the fixed sentinel date is stored instead.
                    case PeripheralHealthCodes.ManufacturingDateLow:
                        if (wcfBattery == null)
                        {
                            LogUnexpectedHealthCode(key, value);
                            break;
                        }
                        var day = value & 0x1F;
                        var month = (value >> 5) & 0xF;
                        var year = (value >> 9) + 1980;
                        try
                        {
                            wcfBattery.ManufacturingDate = new DateTime(year, month, day);
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            // if the date is invalid, let it have a very early date as sentinel value
                            wcfBattery.ManufacturingDate = new DateTime(1999, 12, 31);
                            Log.Write(Log.Type.Malfunction, string.Format("Invalid battery date recorded {0} year {1} month {2} day {3}", value, year, month, day));
                        }
                        break;
                    // Uses the record's current ManufacturingDate, so it reflects this report's
                    // date only if ManufacturingDateLow came earlier in the payload; the value is
                    // padded to five digits, so 42 ends the serial with xx00042.
                    case PeripheralHealthCodes.SerialNumberLow:
                        if (wcfBattery == null)
                        {
                            LogUnexpectedHealthCode(key, value);
                            break;
                        }
                        wcfBattery.SerialNumber = wcfBattery.ManufacturingDate.ToString("yyyyMMdd") + "xx" + value.ToString("D5");
                        break;
                    // Safety and charging status are kept as raw register values; both log methods
                    // print them in hex.
                    case PeripheralHealthCodes.SafetyStatus:
                        if (wcfBattery == null)
                            LogUnexpectedHealthCode(key, value);
                        else
                            wcfBattery.SafetyStatus = value;
                        break;
                     case PeripheralHealthCodes.ChargingStatus:
                        if (wcfBattery == null)
                            LogUnexpectedHealthCode(key, value);
                        else
                            wcfBattery.ChargingStatus = value;
                        break;
               }
            }

            // Leftovers mean the length was not 1 plus a multiple of 3; the remaining bytes are
            // logged in hex, but fields decoded so far are kept.
            if (index != payload.Length)
            {
                Log.Write(Log.Type.Malfunction, string.Format("Unexpected end of payload, index was {0} payload length was {1} remainder was {2}", index, payload.Length, string.Join("-", payload.Skip(index).Select(p => p.ToString("X2")))));
            }

            return reportingDevice == PeripheralIds.BatteryControlBoard1;
        }

        private void LogUnexpectedHealthCode(PeripheralHealthCodes code, ushort value)
        {
            Log.Write(Log.Type.Malfunction, string.Format("Unexpected health code {0} value {1}", code, value));
        }

        /// <summary>
        /// Reads bit 0 as presence and bit 8 as discharging of the value as shifted by the caller;
        /// a clear presence bit wins over the discharging bit.
        /// </summary>
        private BatteryState HealthValueLsbitsToBatteryState(ushort healthValue)
        {
            if ((healthValue & 1) == 0)
            {
                return BatteryState.UnknownNotPresent;
            }
            if ((healthValue & 0x100) != 0)
            {
                return BatteryState.Discharging;
            }
            return BatteryState.Connected;
        }
        #endregion

        /// <summary>
        /// One line per record: the UPS first, prefixed with UPS, when HasUps, then external slots
        /// 1 to 6 when HasExternalBatteries. A connected slot 2 at 80 of 100 with no serial, safety
        /// 0 and charging 0x40 gives 2:, Con, 80/100, , S:0,C:40,
        /// </summary>
        public string LogInfoShort()
        {
            void AppendShortBatteryInfo(WcfBattery battery, StringBuilder sb)
            {
                sb.AppendLine($"{battery.Slot}:" +
                    $", {BatteryStateAbbrev(battery.BatteryState)}" +
                    $", {battery.ChargeLevel}/{battery.ChargeCapacity}" +
                    $", {battery.SerialNumber}" +
                    $", {FormatSpecialRegister(battery.SafetyStatus, 'S')}" +
                    $"{FormatSpecialRegister(battery.ChargingStatus, 'C')}");
            }

            // A null register prints nothing, so a battery with no safety or charging value just
            // omits that field.
            string FormatSpecialRegister(int? register, char title)
            {
                if (!register.HasValue) return string.Empty;
                return $"{title}:{register.Value.ToString("X")},";
            }

            var info = new StringBuilder();
            if (HasUps)
            {
                info.Append("UPS");
                AppendShortBatteryInfo(UPS_Battery, info);
            }
            if (HasExternalBatteries)
            {
                foreach (var b in BatteryStatuses.Skip(1))
                {
                    AppendShortBatteryInfo(b, info);
                }
            }
            return info.ToString();
        }

        /// <summary>
        /// Any state outside these four throws NotImplementedException, so LogInfoShort fails for a
        /// BatteryState member not listed here.
        /// </summary>
        public static string BatteryStateAbbrev(BatteryState state)
        {
            switch (state)
            {
                case BatteryState.UnknownNotPresent: return "Dcn";
                case BatteryState.Connected: return "Con";
                case BatteryState.Discharging: return "Dcg";
                case BatteryState.Charging: return "Chg";
                default: throw new NotImplementedException(state.ToString());
            }
        }


        /// <summary>
        /// With Config None only the header line is returned. A UPS-only setup gets one line whose
        /// details appear only when the UPS is present; every other setup gets a table with one
        /// column per record, the UPS column first when HasUps, and blank cells for records in
        /// UnknownNotPresent.
        /// </summary>
        public string LogInfo(string eventDescription = null)
        {
            var info = new StringBuilder();

            info.AppendLine($"Battery Configuration: {Config} {eventDescription}");
            if (Config == BatteryControlConfig.None)
                return info.ToString();

            info.AppendLine("Firmware Version: " + string.Format("{0:X4}", FirmwareVersion));
            info.AppendLine("ClockSpeed: " + ClockSpeed());
            // Everything after this point is batteries and errors
            info.Append($"{nameof(AC_Present)}: {AC_Present}");

            if (HasUps && !HasExternalBatteries)
            {
                // we have a UPS and no external batteries it goes in slot one
                // so that we can log various error conditions
                // in a line similar to the way we describe the external batteries
                var ups = UPS_Battery;
                info.Append($"\nBattery UPS: State={ups.BatteryState}");
                if (ups.BatteryState != BatteryState.UnknownNotPresent)
                {
                    info.Append($", {nameof(ups.ChargeLevel)}/{nameof(ups.ChargeCapacity)}={ups.ChargeLevel}/{ups.ChargeCapacity}");
                    info.Append($", {nameof(ups.ManufacturingDate)}={ups.ManufacturingDate.ToString(DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture)}");
                    info.Append($", {nameof(ups.SerialNumber)}={ups.SerialNumber}");
                    info.Append($", {nameof(ups.TemperatureDegF)}={ups.TemperatureDegF:0.0}");
                    info.Append($", {nameof(ups.LastUpdatedTime)}={ups.LastUpdatedTime.ToString(TIME_FORMAT, System.Globalization.CultureInfo.InvariantCulture)}");
                    info.Append($", {nameof(ups.SafetyStatus)}={ups.SafetyStatus?.ToString("X")}");
                    info.Append($", {nameof(ups.ChargingStatus)}={ups.ChargingStatus?.ToString("X")}");
                }
            }
            else
            {
                // Without a UPS, skipping index 0 keeps the data rows aligned with the header,
                // which then has no UPS column.
                var firstExternalBattery = HasUps ? 0 : 1;
                AppendFirstColumnStringFormat(info, "Battery");
                if (HasUps) info.Append($"{"UPS",COLUMN_SPACING}\t");
                for (int i=1; i <= 6; ++i)
                    info.Append($"{i,COLUMN_SPACING}\t");

                AppendFirstColumnStringFormat(info, "BatteryState");
                info.Append(string.Join("", BatteryStatuses.Skip(firstExternalBattery).Select(x => $"{x.BatteryState,COLUMN_SPACING}\t")));

                AppendFirstColumnStringFormat(info, nameof(WcfBattery.ChargeCapacity));
                info.Append(string.Join("", BatteryStatuses.Skip(firstExternalBattery).Select(x => StatusToStringIfConnected(x.BatteryState, $"{x.ChargeCapacity}"))));

                AppendFirstColumnStringFormat(info, nameof(WcfBattery.ChargeLevel));
                info.Append(string.Join("", BatteryStatuses.Skip(firstExternalBattery).Select(x => StatusToStringIfConnected(x.BatteryState, $"{x.ChargeLevel}"))));

                AppendFirstColumnStringFormat(info, nameof(WcfBattery.ManufacturingDate));
                info.Append(string.Join("", BatteryStatuses.Skip(firstExternalBattery).Select(x => StatusToStringIfConnected(x.BatteryState, $"{x.ManufacturingDate.ToString(DATE_FORMAT)}"))));

                AppendFirstColumnStringFormat(info, nameof(WcfBattery.SerialNumber));
                info.Append(string.Join("", BatteryStatuses.Skip(firstExternalBattery).Select(x => StatusToStringIfConnected(x.BatteryState, $"{x.SerialNumber}"))));

                AppendFirstColumnStringFormat(info, nameof(WcfBattery.TemperatureDegF));
                info.Append(string.Join("", BatteryStatuses.Skip(firstExternalBattery).Select(x => StatusToStringIfConnected(x.BatteryState, $"{String.Format(TEMP_FORMAT, x.TemperatureDegF)}"))));

                AppendFirstColumnStringFormat(info, nameof(WcfBattery.SafetyStatus));
                info.Append(string.Join("", BatteryStatuses.Skip(firstExternalBattery).Select(x => StatusToStringIfConnected(x.BatteryState, $"{x.SafetyStatus?.ToString("X")}"))));

                AppendFirstColumnStringFormat(info, nameof(WcfBattery.ChargingStatus));
                info.Append(string.Join("", BatteryStatuses.Skip(firstExternalBattery).Select(x => StatusToStringIfConnected(x.BatteryState, $"{x.ChargingStatus?.ToString("X")}"))));

                AppendFirstColumnStringFormat(info, nameof(WcfBattery.LastUpdatedTime));
                info.Append(string.Join("", BatteryStatuses.Skip(firstExternalBattery).Select(x => StatusToStringIfConnected(x.BatteryState, $"{x.LastUpdatedTime.ToString(TIME_FORMAT)}"))));

            }
            return info.ToString();
        }

        private void AppendFirstColumnStringFormat(StringBuilder sb, string rowName) => sb.Append($"\n{rowName,column_1_size}\t");

        /// <summary>
        /// Absent batteries still get a cell of full width, so the columns stay aligned.
        /// </summary>
        private string StatusToStringIfConnected(BatteryState state, string statusString) => $"{((state == BatteryState.UnknownNotPresent) ? string.Empty : statusString),COLUMN_SPACING}\t";

        /// <summary>
        /// Integer division by 4096 yields a power-of-two exponent and the remainder multiplies the
        /// 32768 Hz base. For 4127 (0x101F): exponent 1 gives 2, remainder 31 gives 1015808, and
        /// DCOCLK is reported as 2031616 Hz.
        /// </summary>
        private string ClockSpeed()
        {
            const int OneHundredPercentPowerMultiplier = 4096;
            double multiplier = Math.Pow(2, SystemClockRegister / OneHundredPercentPowerMultiplier);
            int OneHundredPercentPowerDivider = SystemClockRegister % OneHundredPercentPowerMultiplier;
            var divider = CLK_FREQ_BASE * OneHundredPercentPowerDivider; //32768 Hz
            var actualDCOClkFrequency = (long)multiplier * divider;
            return $"DCOCLK = {actualDCOClkFrequency} Hz, DCOCLKDIV = {divider}, UCSCTL2 = {SystemClockRegister}";
        }

        /// <summary>
        /// Highest ChargeLevel among non-UPS records not in UnknownNotPresent; DefaultIfEmpty makes
        /// it 0 when no external battery is present.
        /// </summary>
        public int ExternalBatteryChargeMax => BatteryStatuses.Where(s => !s.UpsSlot && s.BatteryState != BatteryState.UnknownNotPresent).Select(b=>b.ChargeLevel).ToList().DefaultIfEmpty(0).Max();

        /// <summary>
        /// True when AC presence, any of the seven battery states or any charger flag differs;
        /// changes in charge level, temperature or other readings alone return false. Both
        /// snapshots have the seven and three element arrays set up by the private constructor.
        /// </summary>
        public bool HasLoggableChange(BatteryControlStatus otherStatus)
        {
            if (otherStatus.AC_Present != AC_Present) return true;
            for (int i = 0; i < BatteryStatuses.Length; ++i)
                if (otherStatus.BatteryStatuses[i].BatteryState != BatteryStatuses[i].BatteryState) return true;
            for (int i = 0; i < ChargerDisabled.Length; ++i)
                if (otherStatus.ChargerDisabled[i] != ChargerDisabled[i]) return true;
            return false;
        }
    }
}
