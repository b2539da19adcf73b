namespace ToolControlDevice.Hardware.Toolbox
{
	//Used to trigger a modal dialog behind the progress bar; eventually this device may
	//capture the tool pick up event that always accompanies a Door Status Change Event
	//So when this occurs, an unexpected modal behind the progress bar may occur
	//This provides a mechanism to put event capture dialogs up behind the progress screen.
	//(I don't think it can be trapped/handled well as the events tag read work by pushing a thread around 
	//through the tool cabinet code and thus back out... basically all of the hardware events have to be 
	//derived at the top of that thread

	public interface IAuditConfirmation
	{
		void Start();
		bool CanAssumeConfirm { get; }
		void OnConfirmed(bool isConfirmed);
		bool Close();
	}
}
