namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
	//This might be a temporary interface... it might be button content subset used in another way later
	public interface IFxLockerVmItem
	{
		int Address { get; }
		bool IsSelected { get; set; }
		string Description { get; set; }
	}
}
