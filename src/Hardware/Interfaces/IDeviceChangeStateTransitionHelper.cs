namespace ToolControlDevice.Hardware.Interfaces
{
	public interface IDeviceChangeStateTransitionHelper
	{
		//The HAL will invoke callbacks depending on the type of transition being invoked.  For instance, word of the state change reaching the Toolbox is relayed triga a Login or Logout dialog, etc.
		void ChangeState(Toolbox.IToolboxHAL hal);
		void Retry();
		void Cancel(bool continueWithError);
	}
}
