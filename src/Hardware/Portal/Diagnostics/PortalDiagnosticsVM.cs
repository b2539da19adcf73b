/*
 * Hosts portal diagnostics as child view models for the RFID reader, security camera and CBI,
 * built from the portal hardware layer's interfaces. Construction switches the device into
 * diagnostics mode and logs the start. OnFinished disposes the children, logs the end, restores
 * normal mode, and invokes the callback last.
 */
using System;
using Common;
using static ToolControlDevice.Events;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using EventLog = ToolControlOperations.EventLog;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Portal.Diagnostics {

  public class PortalDiagnosticsVM: AbstractStandardDeviceOverlayVM {

    public ImpinjRfidDiagnosticsVM RfidVM { get; }
    public PortalCameraDiagnosticsVM CameraVM { get; }
    public PortalCbiDiagnosticsVM CbiVM { get; }
    private readonly Action<object> mCallback;
    private readonly IDeviceInfo mDeviceInfo;

    public PortalDiagnosticsVM(IDeviceInfo info, PortalHardware portalHardware, Action<object> callback):
      base(LocalizedText.GUIStrings.Diagnostics + ": Portal", info) {

      Log.Write("Launching portal diagnostics");
      mCallback = callback;
      mDeviceInfo = info;
      info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Diagnostics);
      info.SaveEventLogToDatabase(EventLog.Events.Device.DiagnosticsLogBuilder.DiagnosticsModeStarted(info.EventInfo, "Portal Diagnostics"));
      
      // A simulator portal gets the emulator RFID model in the same property. A null
      // portalHardware passes null interfaces through to every child.
      if (portalHardware?.IsSimulator == true) {
        RfidVM = new EmulatorRfidDiagnosticsVM(info, portalHardware?.HardwareLayer?.TagReaderInterface, portalHardware?.HardwareLayer?.AndonInterface);
      } else {
        RfidVM = new ImpinjRfidDiagnosticsVM(info, portalHardware?.HardwareLayer?.TagReaderInterface, portalHardware?.HardwareLayer?.AndonInterface);
      }
      CameraVM = new PortalCameraDiagnosticsVM(info, portalHardware?.HardwareLayer?.SecurityCameraInterface);
      CbiVM = new PortalCbiDiagnosticsVM(info, portalHardware);
    }

    /// <summary>
    /// The children are disposed before the mode returns to normal and the caller is notified.
    /// </summary>
    protected override void OnFinished() {
      RfidVM.Dispose();
      CameraVM.Dispose();
      CbiVM.Dispose();
      mDeviceInfo.SaveEventLogToDatabase(EventLog.Events.Device.DiagnosticsLogBuilder.DiagnosticsModeEnded(Info.EventInfo, "Portal Diagnostics"));
      Info.EventManager.GetEvent<ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
      base.OnFinished();
      mCallback?.Invoke(null);
    }
  }
}
