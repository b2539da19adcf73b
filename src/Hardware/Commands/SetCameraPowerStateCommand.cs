namespace ToolControlDevice.Hardware.Commands
{
  using System;
  using Common;
  using ToolControlDevice.Hardware.CameraBoard;
  using ToolControlHardware.Communication.Commands;

  /// <summary>
  /// Payload is an on/off opcode (0x02 on, 0x03 off) followed by a target byte.
  /// </summary>
  public class SetCameraPowerStateCommand : AbstractCommandProvider
  {
    /// <summary>
    /// Set the camera power state for a multiple-camera system
    /// </summary>
    /// <param name="systemConfiguration"></param>
    /// <param name="camSlot"></param>
    /// <param name="isOn"></param>
    /// <param name="callback"></param>
    public SetCameraPowerStateCommand(CameraSystemConfigurations systemConfiguration, CameraHardwareSlots camSlot, bool isOn, Action<CommandResults> callback)
        : base(HardwareCommands.SET_CAMERA_POWER_STATE, callback, isRetriable: true)
    {
      mPayload = new byte[] { (byte)(isOn ? 0x02 : 0x03), MapCameraNumberToPowerCommand(camSlot, systemConfiguration) };
    }

    /// <summary>
    /// //Set camera power for a single camera system
    /// </summary>
    /// <param name="isOn"></param>
    /// <param name="callback"></param>
    [Obsolete("Only for legacy single camera support")]
    public SetCameraPowerStateCommand(bool isOn, Action<CommandResults> callback)
        : base(HardwareCommands.SET_CAMERA_POWER_STATE, callback, isRetriable: true)
    {
      // A target of 0xFF stands for the single camera in this form.
      mPayload = new byte[] { (byte)(isOn ? 0x02 : 0x03), 0xFF };
    }

    /// <summary>
    /// Set camera power directly with mode given
    /// </summary>
    /// <remarks>
    /// This is primarily used if we need to set the power on all cameras at once
    /// </remarks>
    /// <param name="mode"></param>
    /// <param name="callback"></param>
    public SetCameraPowerStateCommand(SetCameraPowerStateDataFields.SetCameraPowerStateMode mode, Action<CommandResults> callback)
        : base(HardwareCommands.SET_CAMERA_POWER_STATE, callback, isRetriable: true)
    {
      // The mode value is sent as given, aimed at 0xFF.
      mPayload = new byte[] { (byte)mode, 0xFF };
    }

    /// <summary>
    /// Converts a logical slot into the slot byte the power command expects, which depends on the
    /// system layout.
    /// </summary>
    private byte MapCameraNumberToPowerCommand(CameraHardwareSlots camSlot, CameraSystemConfigurations cameraConfiguration)
    {
      // In six-camera systems each slot moves back one position and Master wraps around to
      // Caboose.
      if (cameraConfiguration == CameraSystemConfigurations.SixCameraSystem)
      {
        switch (camSlot)
        {
          case CameraHardwareSlots.Master:
            return (byte)CameraHardwareSlots.Caboose;
          case CameraHardwareSlots.Slave1:
            return (byte)CameraHardwareSlots.Master;
          case CameraHardwareSlots.Slave2:
            return (byte)CameraHardwareSlots.Slave1;
          case CameraHardwareSlots.Slave3:
            return (byte)CameraHardwareSlots.Slave2;
          case CameraHardwareSlots.Slave4:
            return (byte)CameraHardwareSlots.Slave3;
          case CameraHardwareSlots.Caboose:
            return (byte)CameraHardwareSlots.Slave4;
          default:
            throw new NotSupportedException("CameraHardwareSlot " + camSlot.ToString() + " not defined");
        }
      }
      else if (cameraConfiguration == CameraSystemConfigurations.FourCameraSystem)
      {
        // In four-camera systems only Caboose is remapped, to Slave3; other slots pass through.
        if (camSlot == CameraHardwareSlots.Caboose)
        {
          return (byte)CameraHardwareSlots.Slave3;
        }
        else
        {
          return (byte)camSlot;
        }
      }
      else
      {
        // Any other configuration throws, so callers need a six or four camera setup.
        throw new NotSupportedException("CameraConfiguration " + cameraConfiguration.ToString() + " not supported");
      }
    }
  }
}
