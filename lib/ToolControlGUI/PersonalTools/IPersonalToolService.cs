using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.PersonalTools
{
    /// <summary>What the service does with employees' personal tools, as the screens ask for it.</summary>
    public interface IPersonalToolService
    {
        /// <summary>The personal tools of the employee that can be dropped off.</summary>
        List<WcfPersonalTool> GetPersonalToolDropOffCandidatesList(int employeeId);

        /// <summary>Deletes the personal tools.</summary>
        void DeletePersonalTools(List<WcfPersonalTool> personalTools);
    }
}
