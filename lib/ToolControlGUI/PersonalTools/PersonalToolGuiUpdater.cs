using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.PersonalTools
{
    /// <summary>Sends the deletion of personal tools chosen on a display to the service.</summary>
    public class PersonalToolGuiUpdater
    {
        private readonly List<WcfPersonalTool> mPersonalTools;

        //---------------------------------------------------------------------------------------------
        public PersonalToolGuiUpdater(List<WcfPersonalTool> personalTools)
        {
            mPersonalTools = personalTools ?? new List<WcfPersonalTool>();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Deletes the personal tools at the display's service; throws when the display has no service that can.</summary>
        public void SendUpdateToService(IDisplayManagerInfo info)
        {
            if (mPersonalTools.Count == 0)
            {
                return;
            }
            if (!(info?.ServiceInterface is IDropOffDeviceService service))
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.ServiceUnavailable, ConditionLocations.DeletePersonalTools_DeleteTools,
                    "No service to delete personal tools"));
            }
            Log.Write($"Deleting personal tools {string.Join(", ", mPersonalTools.Select(t => t.Id))}");
            service.DeletePersonalTools(mPersonalTools);
        }
    }
}
