/*
 * Provides the selection screen for personal tools to delete. It reuses the generic ToolSelectVM
 * with delete-specific captions and hands the chosen list to the callback given by the caller.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using ToolControlGUI.PersonalTools;
using ToolControlGUI.Tools.Selectors;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.ToolKiosk.DeletePersonalTools {
	public class DeletePersonalToolsSelectVM: ToolSelectVM<DropOffPersonalTool> {
		//--------------------------------------
		public DeletePersonalToolsSelectVM( List<DropOffPersonalTool> candidates, IDeviceInfo info, Action<List<DropOffPersonalTool>> callback )
			: base( info, GUIStrings.SelectPersonalToolsToDelete, GUIStrings.PersonalTools, GUIStrings.ToolsToDelete, candidates, null, GUIStrings.Delete, callback ) { }
		//--------------------------------------
		public override ICommand                     EditNotSelectedInstanceCommand => SelectCommand;
		public override ICommand                     EditSelectedInstanceCommand => ClearCommand;
	}
}
