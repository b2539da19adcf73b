using System.ComponentModel;
using System.Windows.Input;
using ToolControlGUI.Shared;

namespace ToolControlDevice
{
	/// <summary>
	/// Generic interface to allow the MediatedMainWindow to control a Devices main window
	/// instance.
	/// </summary>
	public interface IDeviceMainWindow
	{
		/// <summary>
		/// Used by the MediatedMainWindow to enable/disable validation from the restart timer
		/// </summary>
		Mediator mMediator { get; set; }
		//Control implementation line
		IDeviceMainControl MainControl { get; }
		//System events
		event CancelEventHandler Closing;
		event MouseButtonEventHandler PreviewMouseDown;
		//Methods
		void Close();
		void ReplaceMainControl();
		void SetDataContext(object context);

		void InitializeComponentDisplay();
	}
}
