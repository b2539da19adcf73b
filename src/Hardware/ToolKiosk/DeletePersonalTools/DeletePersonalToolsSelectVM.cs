using System.Windows.Input;
using ToolControlGUI.PersonalTools;
using ToolControlGUI.Tools.Selectors;

namespace ToolControlDevice.Hardware.ToolKiosk.DeletePersonalTools {
	/// <summary>
	/// Tapping an unselected tool selects it and tapping a selected one clears it, so each tap
	/// toggles.
	/// </summary>
	public class DeletePersonalToolsSelectVM: ToolSelectVM<DropOffPersonalTool> {
		//--------------------------------------
		public override ICommand                     EditNotSelectedInstanceCommand => SelectCommand;
		public override ICommand                     EditSelectedInstanceCommand => ClearCommand;
	}
}
