using Common;
using ToolControlDatabase.Update;
using ToolControlGUI.Shared;
using ToolControlOperations.FileManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.ToolCrib.Signatures
{
    /// <summary>
    /// Asks an employee to sign for a session: the signature drawn on the pad (kept as text by the
    /// view) is saved as the session's signature file when the user finishes, and queued for the
    /// service.
    /// </summary>
    public class SignaturePadVM : AbstractStandardDeviceOverlayVM
    {
        private readonly int? mSessionId;
        private string mSignature = string.Empty;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the pad is shown on.</param>
        /// <param name="sessionId">The session signed for; null: the display's current session.</param>
        /// <param name="employeeId">The employee who signs.</param>
        public SignaturePadVM(IDisplayManagerInfo info, int? sessionId, int employeeId)
            : base(GUIStrings.Signature, info)
        {
            mSessionId = sessionId;
            EmployeeId = employeeId;
            WcfEmployee employee = DisplayDbReader.Read(info, connection => new EmployeeDb(connection, false).GetById(employeeId));
            UserInstructions = $"{GUIStrings.Signature}: {employee?.DisplayName ?? employeeId.ToString()}";
        }

        /// <summary>The employee who signs.</summary>
        public int EmployeeId { get; }

        /// <summary>The signature as text (the view writes the strokes drawn); empty while nothing is drawn.</summary>
        public string Signature
        {
            get => mSignature;
            set
            {
                mSignature = value ?? string.Empty;
                OnPropertyChanged(nameof(Signature));
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        //---------------------------------------------------------------------------------------------
        protected override bool FinishCommandCanExecute()
        {
            return !string.IsNullOrWhiteSpace(mSignature);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Saves the signature of the session and queues it for the service.</summary>
        protected override void FinishCommandExecute()
        {
            int? sessionId = mSessionId ?? Info.EventInfo?.SessionID;
            if (!sessionId.HasValue)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.MissingValue, ConditionLocations.FileTransferRequest, "No session to sign for"));
            }
            WcfFileTransferRequest request = EmployeeSignatureMaker.Save(mSignature, Info.SystemIdentifier, sessionId.Value);
            DisplayDbReader.Run(Info, connection => new FileTransferRequestDb(connection).Add(request));
            Log.Write($"Signature of employee {EmployeeId} for session {sessionId} saved");
            base.FinishCommandExecute();
        }
    }
}
