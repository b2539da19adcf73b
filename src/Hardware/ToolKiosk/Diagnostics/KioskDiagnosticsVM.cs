using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.CommandsDralaNix;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI.Diagnostics;
using ToolControlGUI.Shared;
using ToolControlOperations.EventLog.Events.Device;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using LocalizedText = ToolControlSystem.LocalizedText.GUIStrings;

namespace ToolControlDevice.Hardware.ToolKiosk.Diagnostics
{
   /// <summary>
   /// Health check of the kiosk's CBI latch board: firmware, the latches installed against the
   /// door layout, each latch's door, lock and switch state, the CAN bus power and the board's
   /// network settings. Each step is a row; a step runs when the previous one has answered, and
   /// the overall result is the first failure. The board is only read, never changed.
   /// </summary>
   public class KioskDiagnosticsVM : AbstractDiagnosticsVM
   {
      private const string KIOSK_DIAGNOSTICS_NAME = "Kiosk Diagnostics";

      private readonly IDeviceInfo mDeviceInfo;
      private readonly ToolReturnHardware mToolReturnHardware;
      private readonly Action<object> mCallback;
      private readonly List<int> mExpectedAddresses;
      private Queue<Action> mSteps;
      private DiagnosticTestMonitor mOverallMonitor;
      private DiagnosticTestMonitor mCurrentMonitor;
      private ConditionCodes mFirstFailure;
      private List<int> mInstalledAddresses = new List<int>();

      //-------------------------------------------------------------------------------------------
      public KioskDiagnosticsVM(IDeviceInfo info, ToolReturnHardware toolReturnHardware, Action<object> callback)
         : base(LocalizedText.Diagnostics, info, info.Device?.SerialNumber)
      {
         mDeviceInfo = info;
         mToolReturnHardware = toolReturnHardware;
         mCallback = callback;
         mExpectedAddresses = (info.DeviceParameters?.ToolReturnSetup?.ModuleItems ?? new List<FxModuleItem>())
            .Where(i => i.Address > 0).Select(i => i.Address).Distinct().OrderBy(a => a).ToList();

         mMenuOptionsCollection.Add(new MainMenuItem("\u25B6", StartTests, ConditionLocations.KioskDiagnosticsWindow_ToolControlDevice_Hardware_ToolKiosk_Diagnostics_KioskDiagnosticsVM));
      }

      //-------------------------------------------------------------------------------------------
      /// <summary>The board's command interface must exist; every step sends through it.</summary>
      public static ConditionInfo PreConditionCheck(ToolReturnHardware toolReturnHardware)
      {
         if (toolReturnHardware?.HardwareLayer?.DoorControlInterface == null)
            return new ConditionInfo(ConditionCodes.Offline, ConditionLocations.ServiceMenuToolKioskDiagnosticsButtonClicked, null);
         return new ConditionInfo(ConditionCodes.NormalCondition, ConditionLocations.ServiceMenuToolKioskDiagnosticsButtonClicked, null);
      }

      //-------------------------------------------------------------------------------------------
      public override void Activate()
      {
         mDeviceInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Diagnostics);
         mDeviceInfo.SaveEventLogToDatabase(DiagnosticsLogBuilder.DiagnosticsModeStarted(mDeviceInfo.EventInfo, KIOSK_DIAGNOSTICS_NAME));
         StartTests();
      }

      protected override void OnFinished()
      {
         mDeviceInfo.SaveEventLogToDatabase(DiagnosticsLogBuilder.DiagnosticsModeEnded(mDeviceInfo.EventInfo, KIOSK_DIAGNOSTICS_NAME));
         mDeviceInfo.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
         base.OnFinished();
         mCallback?.Invoke(null);
      }

      //-------------------------------------------------------------------------------------------
      private void StartTests()
      {
         if (ProcessActive)
            return;

         ClearTestItems();
         UpdateTestInfo();
         mFirstFailure = ConditionCodes.Success;
         mInstalledAddresses = new List<int>();
         mOverallMonitor = AddRow($"{LocalizedText.Diagnostics} - {LocalizedText.Start} {DateTime.Now:T}");
         ProcessActive = true;

         mSteps = new Queue<Action>(new Action[]
         {
            ReadFirmware,
            ReadInstalledLatches,
            ReadDoorStates,
            ReadLockStates,
            ReadSwitchStates,
            ReadCanBusPower,
            ReadNetworkSettings,
         });
         NextStep();
      }

      private void NextStep()
      {
         if (mSteps.Count > 0)
         {
            var step = mSteps.Dequeue();
            try
            {
               step();
            }
            catch (Exception ex)
            {
               Log.Write(ex);
               FinishRow(ConditionCodes.CommandFailed, ex.Message);
               NextStep();
            }
            return;
         }

         Successful = mFirstFailure == ConditionCodes.Success;
         mOverallMonitor.Finish(mFirstFailure, Successful ? LocalizedText.Success : LocalizedText.Failed, true);
         mDeviceInfo.SaveEventLogToDatabase(DiagnosticsLogBuilder.DiagnosticsModeEnded(mDeviceInfo.EventInfo, $"{KIOSK_DIAGNOSTICS_NAME}: {(Successful ? LocalizedText.Success : LocalizedText.Failed)}"));
         ProcessActive = false;
      }

      //-------------------------------------------------------------------------------------------
      private DiagnosticTestMonitor AddRow(string title)
      {
         var monitor = new DiagnosticTestMonitor(0, title, ConditionLocations.KioskDiagnosticsWindow_ToolControlDevice_Hardware_ToolKiosk_Diagnostics_KioskDiagnosticsVM);
         AddTestItem(monitor);
         monitor.Start(true);
         return monitor;
      }

      private void StartRow(string title)
      {
         mCurrentMonitor = AddRow(title);
      }

      private void FinishRow(ConditionCodes condition, string details = null)
      {
         if (condition != ConditionCodes.Success && mFirstFailure == ConditionCodes.Success)
            mFirstFailure = condition;
         mCurrentMonitor?.Finish(condition, details, true);
      }

      private void Send(IHardwareCommandProvider command)
      {
         var board = mToolReturnHardware?.HardwareLayer?.DoorControlInterface;
         if (board == null)
         {
            FinishRow(ConditionCodes.Offline, "Offline");
            NextStep();
            return;
         }
         board.SendCommandToDevice(command);
      }

      private static ConditionCodes ToCondition(CommandResults result)
      {
         switch (result)
         {
            case CommandResults.Success: return ConditionCodes.Success;
            case CommandResults.Timeout: return ConditionCodes.CommunicationsTimeout;
            default: return ConditionCodes.CommandFailed;
         }
      }

      private static string Addresses(IEnumerable<int> addresses)
      {
         var list = addresses?.OrderBy(a => a).ToList() ?? new List<int>();
         return list.Count == 0 ? LocalizedText.None : string.Join(", ", list);
      }

      //-------------------------------------------------------------------------------------------
      private void ReadFirmware()
      {
         StartRow("CBI firmware");
         Send(new GetFirmwareVersionsCommand((result, versions) =>
         {
            FinishRow(ToCondition(result), versions);
            NextStep();
         }));
      }

      /// <summary>The latches the board finds must be those the door layout expects, and none unaddressed (127).</summary>
      private void ReadInstalledLatches()
      {
         StartRow($"{LocalizedText.Latch}: {LocalizedText.Expected} {Addresses(mExpectedAddresses)}");
         Send(new GetInstalledLatchNumbersCommand((result, addresses) =>
         {
            if (result != CommandResults.Success)
            {
               FinishRow(ToCondition(result));
            }
            else
            {
               mInstalledAddresses = addresses ?? new List<int>();
               var missing = mExpectedAddresses.Except(mInstalledAddresses).ToList();
               var extra = mInstalledAddresses.Except(mExpectedAddresses).ToList();
               var details = $"Installed: {Addresses(mInstalledAddresses)}";
               if (missing.Count > 0) details += $"; missing: {Addresses(missing)}";
               if (extra.Count > 0) details += $"; not in layout: {Addresses(extra)}";
               FinishRow(missing.Count == 0 && extra.Count == 0 ? ConditionCodes.Success : ConditionCodes.Ser_ToolReturn_FailToolReturnDoorsInit, details);
            }
            NextStep();
         }));
      }

      /// <summary>Every door should report; the open ones are listed.</summary>
      private void ReadDoorStates()
      {
         StartRow($"{LocalizedText.Door} {LocalizedText.Status}");
         Send(new GetDoorOpenStatusCommand(ExpectedForStateReads(), (result, openDoors) =>
         {
            FinishRow(ToCondition(result), $"{LocalizedText.Open}: {Addresses(openDoors)}");
            NextStep();
         }));
      }

      private void ReadLockStates()
      {
         StartRow($"{LocalizedText.Latch} {LocalizedText.Status}");
         Send(new GetDoorLockEnergizedStatusCommand(ExpectedForStateReads(), (result, energized) =>
         {
            FinishRow(ToCondition(result), $"Energized: {Addresses(energized)}");
            NextStep();
         }));
      }

      private void ReadSwitchStates()
      {
         StartRow("External switches");
         Send(new GetExternalSwitchStatusCommand(ExpectedForStateReads(), (result, active) =>
         {
            FinishRow(ToCondition(result), $"Active: {Addresses(active)}");
            NextStep();
         }));
      }

      private void ReadCanBusPower()
      {
         StartRow("CAN bus power");
         Send(new GetCanBusPowerStatusCommand((CommandResults result, bool anyFault) =>
         {
            var condition = ToCondition(result);
            if (condition == ConditionCodes.Success && anyFault)
               condition = ConditionCodes.CommandFailed;
            FinishRow(condition, result == CommandResults.Success ? (anyFault ? LocalizedText.Failed : "OK") : null);
            NextStep();
         }));
      }

      private void ReadNetworkSettings()
      {
         StartRow("CBI network");
         Send(new GetTcpParametersCommand((result, parameters) =>
         {
            FinishRow(ToCondition(result), parameters);
            NextStep();
         }));
      }

      /// <summary>The latches a state read expects an answer from: those installed, else the layout's.</summary>
      private List<int> ExpectedForStateReads()
      {
         return (mInstalledAddresses.Count > 0 ? mInstalledAddresses : mExpectedAddresses).Where(a => a > 0 && a < 127).ToList();
      }
   }
}
