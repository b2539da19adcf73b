/*
 * Builds the camera ID payload: one slot byte, then the serial number as the four bytes GetByte
 * returns for indices 0 to 3.
 */
namespace ToolControlDevice.Hardware.Commands
{
  using System;
  using Common;
  using ToolControlDevice.Hardware.CameraBoard;
  using ToolControlHardware.Communication.Commands;

  /// <summary>
  /// Command to set a new ID to a camera
  /// </summary>
  public class SetCameraIdCommand : AbstractCommandProvider
  {
    public SetCameraIdCommand(CameraHardwareSlots slotId, int serialNumber, Action<CommandResults> callback)
        : base(HardwareCommands.SET_CAMERA_ID, callback, isRetriable: true)
    {
      // The Master slot is sent as 0x7F. Every other slot is sent as its enum value minus one.
      byte id = 0x7F;

      if (slotId != CameraHardwareSlots.Master)
      {
        id = (byte)(slotId - 1);
      }

      mPayload = new[] { id, serialNumber.GetByte(0), serialNumber.GetByte(1), serialNumber.GetByte(2), serialNumber.GetByte(3) };
    }
  }
}
