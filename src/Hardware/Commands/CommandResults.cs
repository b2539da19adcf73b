namespace ToolControlDevice.Hardware.Commands
{
	//A generalization of response code for any command
	public enum CommandResults
	{
		Success = 0,
		Timeout = 1,
		Error = 2,
		FatalError = 3
	}
}
