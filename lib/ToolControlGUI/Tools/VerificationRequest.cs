using ToolControlDatabase.DisplayClasses;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Tools
{
    /// <summary>A verification a tool waits for: which tool, which kind, which verification, and the user's answer once given.</summary>
    public class VerificationRequest
    {
        //---------------------------------------------------------------------------------------------
        public VerificationRequest(ToolDisplay tool, VerificationType requestType)
        {
            Tool = tool;
            RequestType = requestType;
        }

        public ToolDisplay Tool { get; }

        public int ToolId => Tool.Id;

        public VerificationType RequestType { get; }

        /// <summary>
        /// The verification asked for: the part number's issue verification for an issue, its
        /// return verification for a return (or a return verified beforehand); null when none is needed.
        /// </summary>
        public int? VerificationId
        {
            get
            {
                switch (RequestType)
                {
                    case VerificationType.IssueVerification:
                        return Tool.MasterTool?.IssueVerify;
                    case VerificationType.ReturnVerification:
                    case VerificationType.PreverifyToolReturnVerificationNeeded:
                    case VerificationType.PreverifyToolReturnVerificationNotNeeded:
                        return Tool.MasterTool?.ReturnVerify;
                    default:
                        return null;
                }
            }
        }

        /// <summary>The user's answer: true verified, false declined, null not asked or cancelled.</summary>
        public bool? Verified { get; set; }

        //---------------------------------------------------------------------------------------------
        public override string ToString()
        {
            return $"{RequestType} of tool {ToolId} (verification {VerificationId}): {Verified}";
        }
    }
}
