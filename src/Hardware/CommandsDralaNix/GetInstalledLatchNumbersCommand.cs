/*
 * Sends DSC and gathers latch numbers from reply lines of the form "<Latch n Present>". When the
 * command finishes, the list and the result go to the callback. The base class decides when the
 * reply is complete.
 */
using System;
using System.Collections.Generic;

namespace ToolControlDevice.Hardware.CommandsDralaNix
{
    public class GetInstalledLatchNumbersCommand : AbstractDralaNixCommandProvider
    {
        private readonly Action<Commands.CommandResults, List<int>> mCallback;
        private readonly List<int> mReportedLatchNumbers = new List<int>();

        public GetInstalledLatchNumbersCommand(Action<Commands.CommandResults, List<int>> callback)
            : base(null, false, true, 2000)
        {
            mCallback = callback;
            Payload = "DSC";
        }

        public override void Finished()
        {
            mCallback?.Invoke(mResult, mReportedLatchNumbers);
        }

        protected override bool ProcessResponseInternal(string response)
        {
            var pieces = response.Split(' ');
            // Lines without exactly three parts are skipped silently, and three-part lines that
            // don't match are logged. Every line still goes to the base class.
            if (pieces.Length == 3)
            {
                if (pieces[0] == "<Latch" && pieces[2] == "Present>" && int.TryParse(pieces[1], out int latchNumber))
                {
                    mReportedLatchNumbers.Add(latchNumber);
                }
                else
                {
                    Common.Log.Write(Common.Log.Type.Error, "Cannot parse latch number from response: " + response);
                }
            }

            return base.ProcessResponseInternal(response);
        }
    }
}
