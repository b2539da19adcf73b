namespace ToolControlDevice.Hardware.Locker
{
	//Responses provided by user to tool count confirmation Dialog
	public enum LockerSummaryScreenResponses
	{
		Accept,
		Rescan,
		Reopen,
		Timeout,
		AcceptChangesDuringAudit
	}
}
