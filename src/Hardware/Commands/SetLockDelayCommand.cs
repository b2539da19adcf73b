/*
 * Checks two delay values and packs them into the four-byte lock delay payload, which may be
 * retried. The lock delay comes first, then the unlock delay.
 */
namespace ToolControlDevice.Hardware.Commands
{
  using System;
  using ToolControlHardware.Communication.Commands;

  /// <summary>
  /// Command to set the lock on/lock off delay
  /// </summary>
  public class SetLockDelayCommand : AbstractCommandProvider
  {
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="unlockDelay"></param>
    /// <param name="lockDelay"></param>
    /// <param name="callback"></param>
    public SetLockDelayCommand(int unlockDelay, int lockDelay, Action<CommandResults> callback)
        : base(HardwareCommands.SET_LOCK_DELAYS, callback, isRetriable: true)
    {
      // The range 100 to 32767 keeps each value within two bytes, so the upper byte never loses
      // bits.
      if (unlockDelay < 100 || unlockDelay > short.MaxValue)
      {
        throw new ArgumentOutOfRangeException(nameof(unlockDelay));
      }
      if (lockDelay < 100 || lockDelay > short.MaxValue)
      {
        throw new ArgumentOutOfRangeException(nameof(lockDelay));
      }

      // Each value is low byte first. Example: lockDelay 500 (0x01F4) becomes F4 01.
      mPayload = new byte[]
      {
        (byte)(lockDelay & 0x00FF),
        (byte)((lockDelay>>8)&0x00FF),
        (byte)(unlockDelay & 0x00FF),
        (byte)((unlockDelay>>8)&0x00FF)
      };
    }
  }
}
