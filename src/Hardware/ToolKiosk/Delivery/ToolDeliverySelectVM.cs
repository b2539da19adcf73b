/*
 * Tool picker for a delivery: shows the candidate tools with delivery captions and the target
 * employee's name in the title, and returns the chosen list through the callback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Tools.Selectors;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.ToolKiosk.Delivery
{
  public class ToolDeliverySelectVM : ToolSelectVM<IDropOffToolDisplay>
  {
    public ToolDeliverySelectVM(IDeviceInfo info, List<IDropOffToolDisplay> candidates,
                               bool speakUserInstructions, IScreenObject targetEmployee,
                         Action<List<IDropOffToolDisplay>> toolsSelectedCallback)
     : base(info,
            string.Format(GUIStrings.DeliverToolSelectForEmployee, targetEmployee.DisplayName),
            GUIStrings.DeliveryPending,
            GUIStrings.ToolsToDeliver,
            availableTools: candidates,
            unavailableTools: null,
            GUIStrings.Deliver,
            toolsSelectedCallback,
            speakUserInstructions: speakUserInstructions) { }

    /// <summary>
    /// Editing an unselected tool selects it, and editing a selected one clears it, so one tap
    /// toggles each tool.
    /// </summary>
    public override ICommand EditNotSelectedInstanceCommand
    {
      get { return SelectCommand; }
    }

    public override ICommand EditSelectedInstanceCommand
    {
      get { return ClearCommand; }
    }
  }
}
