/*
 * Tool-crib new-device setup asks whether to create a new crib or restore one. New continues
 * immediately with a fixed serial number, and Restore asks the user to type the serial number.
 */
using ToolControlDevice;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;

using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolCribManager
{
   public class NewDeviceSetupToolCrib: AbstractNewDeviceSetupDb
   {
      public NewDeviceSetupToolCrib(AbstractDeviceInfo mediator)
         : base(mediator) { }

      protected override void PromptUserToStartNewDeviceProcess()
      {
         new DialogOverlayVM(GUIStrings.ToolCrib + ": " + GUIStrings.Initializing, mMediator, OnToolCribNewOrRestoreResponse, GUIStrings.New, GUIStrings.Restore).Launch();
      }

      private void OnToolCribNewOrRestoreResponse(bool answer)
      {
         Common.Log.Write("User selected: " + (answer ? "New" : "Restore"));
         if (answer)
         {
            // The New path never prompts for a serial, so every new tool crib starts with this
            // same fixed value.
            string serialNumber = "Z99AA000";
            OnSerialNumberEntered(serialNumber);
         }
         else
            PromptUserToEnterNewSerialNumber();
      }
   }
}
