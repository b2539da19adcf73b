/*
 * Holds the record the toolbox works with for one pocket: the saved pocket signature, the tool
 * shown for it, the detection result, and flags about issuing, returning and verification.
 * IsSelected is the only member that raises a property change notification. SwapPockets moves tool
 * data between two records while each keeps its own pocket.
 */
using Common;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using ToolControlDatabase.DisplayClasses;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class ToolDetectData : NotifyPropertyChangedBase, IScreenObject, I_IdObject
    {
        public PocketSignature PocketData;
        public ToolDisplay ToolData;
        public PocketStateDetection.PocketDetectionData DetectionResult;
        public bool Issued;
        public bool Wrong;
        public bool NotConfirmedReturnForOtherUser;
        public bool MultipleOptionsNotSelected;

        public bool ManuallyConfirmed;
        public bool ClearNeedsConfirmIfIssued;
        public bool OtherUserToolReConfirm;
        public bool IsPallet;
        public bool RequiresVerifyToReturn;
        public bool ReturnVerified;
        public bool RequiresVerifyToIssue;
        public bool IssueVerified;

        private bool mIsSelected;

        /// <summary>
        /// Starts true, while the other flags start false.
        /// </summary>
        public bool Confirmed = true;

        /// <summary>
        /// -1 when this record has no pallet parent.
        /// </summary>
        public int PalletParentId = -1;

        /// <summary>
        /// Requires ToolData to be set; the status line is added on a new line only when it is
        /// non-empty.
        /// </summary>
        public string DisplayName
        {
            get
            {
                StringBuilder displayText = new StringBuilder();
                displayText.Append(ToolData.IssuedToolDescriptionString);
                if (!String.IsNullOrEmpty(ToolData.StatusDescriptionString))
                {
                    displayText.Append(Environment.NewLine);
                    displayText.Append(ToolData.StatusDescriptionString);
                }
                return displayText.ToString();
            }
        }

        public bool IsSelected
        {
            get => this.mIsSelected;
            set
            {
                this.mIsSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        /// <summary>
        /// Falls back to -1 when PocketData or its Cache is null.
        /// </summary>
        public int Id => PocketData?.Cache?.PocketID ?? -1;

        public void SwapPockets(ToolDetectData otherPocket)
        {
            ToolDisplay tempToolData = otherPocket.ToolData;
            otherPocket.ToolData = this.ToolData;
            this.ToolData = tempToolData;

            // After the exchange, each tool's NewPocketId is the ID of the pocket record it now
            // belongs to, so both records need PocketData and Cache set.
            this.ToolData.NewPocketId = this.PocketData.Cache.PocketID;
            otherPocket.ToolData.NewPocketId = otherPocket.PocketData.Cache.PocketID;
            // SwapStatus is then called on the pair for two specific statuses, in this order.
            this.ToolData.SwapStatus(otherPocket.ToolData, ToolStatuses.Carrier_Returics_Auto);
            this.ToolData.SwapStatus(otherPocket.ToolData, ToolStatuses.Relocate_For_Reatlas);
        }
    }
}
