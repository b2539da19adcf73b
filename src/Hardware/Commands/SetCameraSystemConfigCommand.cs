/*
 * Checks the camera count, the drawer count and the drawer positions, then packs them into the
 * camera configuration payload, which may be retried. An argument that breaks any check throws
 * ArgumentException before the payload exists.
 */
namespace ToolControlDevice.Hardware.Commands
{
  using System;
  using System.Linq;
  using ToolControlDevice.Hardware.CameraBoard;
  using ToolControlHardware.Communication.Commands;

  /// <summary>
  /// Command to set the configuration of all cameras in the system
  /// </summary>
  public class SetCameraSystemConfigCommand : AbstractCommandProvider
  {
    public SetCameraSystemConfigCommand(int numCameras, int numDrawers, byte[] drawerPositionsOneIndexed, Action<CommandResults> callback)
        : base(HardwareCommands.CAMERA_CONFIG, callback, isRetriable: true)
    {
      if (numCameras > 6)
      {
        throw new ArgumentException($"{nameof(numCameras)} value of {numCameras} exceeds the maximum value of {6}");
      }

      if (numDrawers > 14)
      {
        throw new ArgumentException($"{nameof(numDrawers)} value of {numDrawers} exceeds the maximum value of {14}");
      }

      if (numDrawers < 0)
      {
        throw new ArgumentException($"{nameof(numDrawers)} value of {numDrawers} is less than minumum value of 0");
      }

      if (drawerPositionsOneIndexed.Length != numDrawers)
      {
        throw new ArgumentException("drawerPositionsOneIndexed array length must match value of numDrawers");
      }

      // Positions are given one-based, so only 1 to 14 pass.
      if (drawerPositionsOneIndexed.Any(dp => dp < 1 || dp > 14))
      {
        throw new ArgumentException("Invalid drawer position value is outside valid range");
      }

      // The layout is a 4-byte slot for the camera count, a 4-byte slot for the drawer count, then
      // one byte per drawer. Only the first byte of each slot is written, so the other three stay
      // zero. Example: 6 cameras and drawers at positions 1 and 14 give 06 00 00 00 02 00 00 00 00
      // 0D.
      mPayload = new byte[sizeof(int) * 2 + drawerPositionsOneIndexed.Length];

      int index = 0;
      mPayload[index] = (byte)numCameras;
      index += sizeof(int);

      mPayload[index] = (byte)numDrawers;
      index += sizeof(int);

      for (int i = 0; i < drawerPositionsOneIndexed.Length; i++)
      {
        mPayload[index++] = (byte)(drawerPositionsOneIndexed[i] - 1); // drawerPositions are 0-based on the HW
      }
    }
  }
}
