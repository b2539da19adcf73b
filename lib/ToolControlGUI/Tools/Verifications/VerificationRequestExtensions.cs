using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Tools.Verifications
{
    /// <summary>The verifications tool lines wait for.</summary>
    public static class VerificationRequestExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The verification requests of the tools, of the kinds asked for, for the employee (for
        /// anyone when null): an issue verification still waiting after it was declined; a return
        /// verification still waiting after it was declined; a return verified beforehand (needed
        /// when the tool is issued to the employee, not needed when it is issued to someone else).
        /// A tool gives at most one request, in that order.
        /// </summary>
        public static List<VerificationRequest> GetVerificationRequests(this IEnumerable<ToolDisplay> tools, List<VerificationType> requestTypes, int? employeeId)
        {
            var requests = new List<VerificationRequest>();
            foreach (ToolDisplay tool in tools ?? Enumerable.Empty<ToolDisplay>())
            {
                VerificationType? type = null;
                if (tool.IsVerificationPreviouslyDeclinedIssueCandidate(employeeId))
                {
                    type = VerificationType.IssueVerification;
                }
                else if (tool.IsVerificationPreviouslyDeclinedReturnCandidate(employeeId))
                {
                    type = VerificationType.ReturnVerification;
                }
                else if (tool.IsVerificationPreverifyReturnCandidate(null))
                {
                    type = !employeeId.HasValue || tool.IsIssuedForEmployee(employeeId)
                        ? VerificationType.PreverifyToolReturnVerificationNeeded
                        : VerificationType.PreverifyToolReturnVerificationNotNeeded;
                }
                if (type.HasValue && requestTypes.Contains(type.Value))
                {
                    requests.Add(new VerificationRequest(tool, type.Value));
                }
            }
            return requests;
        }
    }
}
