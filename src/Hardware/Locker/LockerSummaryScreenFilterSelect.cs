namespace ToolControlDevice.Hardware.Locker
{
	public enum LockerSummaryScreenFilterSelect
	{
		CurrentSessionIssued = 0,
		CurrentSessionReturned = 1,
		RemainingIssuedTools = 2
	}
}
