using System;
using System.Collections.Generic;
using System.Windows.Input;
using ToolControlGUI.Tools.Selectors;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem;
using ToolControlGUI.Shared;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.ToolKiosk.ToolReceive
{
	/// <summary>
	/// Selection view for compartments in the receive flow; each row is one door, so selecting a
	/// row selects every tool behind that door.
	/// </summary>
	public class CompartmentToolSelectVM : ToolSelectVM<CompartmentToolDisplay>
	{
		public CompartmentToolSelectVM(List<CompartmentToolDisplay> candidates, IDeviceInfo info, Action<List<CompartmentToolDisplay>> callback, bool speakUserInstructions)
			: base(info, LocalizedText.GUIStrings.SelectDoorsToReceive, LocalizedText.GUIStrings.ReceivePending, LocalizedText.GUIStrings.ToolsToReceive,
				candidates, null, LocalizedText.GUIStrings.Receive, callback, speakUserInstructions: speakUserInstructions) { }

		#region implemented abstract members of ToolSelectVM

		/// <summary>
		/// Header above orderable areas.
		/// </summary>
		public override string PrimaryHeader => LocalizedText.GUIStrings.Door;

		/// <summary>
		/// Edits the not selected instance command.  Turns an instance not selected -> selected.
		/// </summary>
		/// <value>The edit not selected instance command.</value>
		public override ICommand EditNotSelectedInstanceCommand => SelectCommand;

		/// <summary>
		/// Edits the selected instance command.  Turns an instance selected -> not selected.
		/// </summary>
		/// <value>The edit selected instance command.</value>
		public override ICommand EditSelectedInstanceCommand => ClearCommand;
		#endregion
	}
}
