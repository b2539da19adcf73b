namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    //This might be a temporary interface... it might be button content subset used in another way later
    public interface IFxLockerVmItem
    {
        bool IsSelected { get; set; }
        string Description { get; set; }
        int Address { get; }
    }

    /// <summary>
    /// Locker frame cell. It is never a door, so it uses the fixed -1 address.
    /// </summary>
    public class FxLockerBorderItem : IFxLockerVmItem
    {
        public int Address { get; } = CONFIGURED_ADDRESS;
        public bool IsSelected { get; set; }
        public string Description { get; set; }
        public const int CONFIGURED_ADDRESS = -1;
    }
}
