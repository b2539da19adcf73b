/*
 * Sends TCP GET and collects every reply line starting with '<' under a heading. When the command
 * finishes, the collected text and the result go to the callback. The base class decides
 * completion.
 */
using System;
using System.Text;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    public class GetTcpParametersCommand : AbstractDralaNixCommandProvider
    {
        private readonly Action<Commands.CommandResults, string> mCallback;
        private readonly StringBuilder mInfo = new StringBuilder("CBI TCP Parameters:\n");

        public GetTcpParametersCommand(Action<Commands.CommandResults, string> callback)
            : base(null, false, true, 2000)
        {
            mCallback = callback;
            Payload = "TCP GET";
        }

        public override void Finished()
        {
            mCallback?.Invoke(mResult, mInfo.ToString());
        }

        protected override bool ProcessResponseInternal(string response)
        {
            if (response.StartsWith("<"))
            {
                mInfo.AppendLine(response);
            }

            return base.ProcessResponseInternal(response);
        }
    }
}
