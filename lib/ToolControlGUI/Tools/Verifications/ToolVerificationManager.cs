using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Tools.Verifications
{
    /// <summary>
    /// Asks the user for the verifications, one after the other, each in a
    /// <see cref="VerificationOverlayVM"/> shown through the caller's wrapper; starts when made. A
    /// request that names no verification counts as verified without asking. Each answer is kept
    /// on its request and passed to the result callback; a cancelled overlay stops the questions
    /// (the requests left keep no answer). The finished callback gets all requests, once.
    /// </summary>
    public class ToolVerificationManager
    {
        private readonly IDisplayManagerInfo mInfo;
        private readonly List<VerificationRequest> mRequests;
        private readonly Queue<VerificationRequest> mPending;
        private readonly Action<AbstractOverlayVM> mShowOverlay;
        private readonly Action<ToolDisplay> mEditTool;
        private readonly Action<VerificationRequest, bool?> mResultCallback;
        private Action<List<VerificationRequest>> mFinishedCallback;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the questions are asked on.</param>
        /// <param name="requests">The verifications.</param>
        /// <param name="showOverlay">Shows an overlay (e.g. wrapped so that a closing door cancels it).</param>
        /// <param name="editTool">Opens a tool for editing from its question.</param>
        /// <param name="resultCallback">Hears each answer.</param>
        /// <param name="finishedCallback">Gets all requests once the questions are over.</param>
        public ToolVerificationManager(IDisplayManagerInfo info, List<VerificationRequest> requests, Action<AbstractOverlayVM> showOverlay,
            Action<ToolDisplay> editTool, Action<VerificationRequest, bool?> resultCallback, Action<List<VerificationRequest>> finishedCallback)
        {
            mInfo = info;
            mRequests = requests ?? new List<VerificationRequest>();
            mPending = new Queue<VerificationRequest>(mRequests);
            mShowOverlay = showOverlay;
            mEditTool = editTool;
            mResultCallback = resultCallback;
            mFinishedCallback = finishedCallback;
            Log.Write($"Verifications to ask: {mRequests.Count}");
            AskNext();
        }

        //---------------------------------------------------------------------------------------------
        private void AskNext()
        {
            while (mPending.Count > 0)
            {
                VerificationRequest request = mPending.Dequeue();
                int? verificationId = request.VerificationId;
                if (!verificationId.HasValue)
                {
                    Answer(request, true);
                    continue;
                }
                var overlay = new VerificationOverlayVM(mInfo, request.Tool, verificationId.Value, false,
                    request.RequestType != VerificationType.IssueVerification,
                    finishType => OnAnswered(request, finishType.ToTriStateResponse()),
                    mEditTool == null ? (Action)null : () => mEditTool(request.Tool), null);
                (mShowOverlay ?? (o => o.Launch()))(overlay);
                return;
            }
            Finish();
        }

        //---------------------------------------------------------------------------------------------
        private void OnAnswered(VerificationRequest request, bool? verified)
        {
            mInfo.ErrorHandlerFactory.Get(() =>
            {
                if (verified == null)
                {
                    Log.Write($"Verifications cancelled at tool {request.ToolId}; {mPending.Count} not asked");
                    request.Verified = null;
                    mResultCallback?.Invoke(request, null);
                    mPending.Clear();
                    Finish();
                    return;
                }
                Answer(request, verified.Value);
                AskNext();
            }, ConditionLocations.Overlay)();
        }

        //---------------------------------------------------------------------------------------------
        private void Answer(VerificationRequest request, bool verified)
        {
            request.Verified = verified;
            Log.Write(request.ToString());
            mResultCallback?.Invoke(request, verified);
        }

        //---------------------------------------------------------------------------------------------
        private void Finish()
        {
            Action<List<VerificationRequest>> callback = mFinishedCallback;
            mFinishedCallback = null;
            callback?.Invoke(mRequests.ToList());
        }
    }
}
