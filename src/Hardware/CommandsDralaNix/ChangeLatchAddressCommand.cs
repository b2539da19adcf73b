/*
 * Builds the latch board text command "ADD CHG old new", for example "ADD CHG 5 12". Both
 * addresses must be 1 to 127, or ArgumentOutOfRangeException is thrown.
 */
namespace ToolControlDevice.Hardware.CommandsDralaNix
{
  using System;
  using ToolControlDevice.Hardware.Commands;

  public class ChangeLatchAddressCommand : AbstractDralaNixCommandProvider
  {
    public ChangeLatchAddressCommand(int previousAddress, int newAddress, Action<CommandResults> callback) : base(callback)
    {
      ValidateLatchAddress(previousAddress, false);
      ValidateLatchAddress(newAddress, false);

      this.Payload = $"ADD CHG {previousAddress} {newAddress}";
    }
  }
}
