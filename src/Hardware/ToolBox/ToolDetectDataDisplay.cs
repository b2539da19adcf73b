/*
 * Wraps one ToolDetectData as a bindable view of a pocket's detection state. Its absent, wrong,
 * partial and half-seen flags raise change notifications. From those flags it builds the color
 * signatures and tag data that stand in for a camera reading. GetSignatureData uses stored or
 * fixed colors for each region, and GetIdealTrainingSignature produces a generated set. The absent
 * state that either method last reported is kept, and GetTagData reads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox
{
    public class ToolDetectDataDisplay : NotifyPropertyChangedBase
    {
        public readonly ToolDetectData mDetectData;

        private bool mIsAbsent;
        /// <summary>
        /// Absent and wrong exclude each other, so setting this true clears IsWrong. Setting it
        /// false on a pallet turns FlowReturnToChildren on. That also happens when IsWrong is set
        /// true, because IsWrong clears IsAbsent through this setter.
        /// </summary>
        public bool IsAbsent
        {
            get => mIsAbsent;
            set
            {
                mIsAbsent = value;
                if (value)
                {
                    IsWrong = false;
                }
                else if (IsPallet)
                {
                    FlowReturnToChildren = true;
                }
                OnPropertyChanged(nameof(IsAbsent));
            }
        }

        private bool mFlowReturnToChildren;
        public bool FlowReturnToChildren
        {
            get => mFlowReturnToChildren;
            set
            {
                mFlowReturnToChildren = value;
                OnPropertyChanged(nameof(FlowReturnToChildren));
            }
        }

        public bool IsPallet => mDetectData.IsPallet;

        private bool mIsWrong;
        public bool IsWrong
        {
            get => mIsWrong;
            set
            {
                mIsWrong = value;
                if (value)
                {
                    IsAbsent = false;
                }
                OnPropertyChanged(nameof(IsWrong));
            }
        }

        private bool mIsPartial;
        public bool IsPartial
        {
            get => mIsPartial;
            set
            {
                mIsPartial = value;
                OnPropertyChanged(nameof(IsPartial));
            }
        }

        private bool mHalfSeen;
        public bool HalfSeen
        {
            get => mHalfSeen;
            set
            {
                mHalfSeen = value;
                OnPropertyChanged(nameof(HalfSeen));
            }
        }

        public string DisplayName => mDetectData.ToolData != null ? $"{mDetectData.ToolData.MasterTool.PartNumber}: {mDetectData.ToolData.MasterTool.Description}" : "Untrained pocket";
        public string DisplayInfo => mDetectData?.DisplayName;

        /// <summary>
        /// These accessors read through ToolData, so they need a pocket whose ToolData is set.
        /// </summary>
        public int ToolID => mDetectData.ToolData.ToolInfo.ID;

        public int PocketID => mDetectData.ToolData.PocketInfo.ID;

        public int ParentPocketID => mDetectData.PalletParentId;

        public int? ExpectedColorTagData => mDetectData.ToolData.ToolInfo.ColorTag;

        private string mReportedColorTagString;
        /// <summary>
        /// Parses the text as hexadecimal, so "1A" gives 26, and empty or non-hex text gives null.
        /// The text itself is kept as entered either way.
        /// </summary>
        public string ReportedColorTagString
        {
            get => mReportedColorTagString;
            set
            {
                mReportedColorTagString = value;
                if (int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int intValue))
                {
                    ReportedColorTagData = intValue;
                }
                else
                {
                    ReportedColorTagData = null;
                }
                OnPropertyChanged(nameof(ReportedColorTagString));
            }
        }
        
        private int? mReportedColorTagData;
        public int? ReportedColorTagData
        {
            get => mReportedColorTagData;
            set
            {
                mReportedColorTagData = value;
                OnPropertyChanged(nameof(ReportedColorTagData));
            }
        }

        /// <summary>
        /// Sets the backing fields directly, so construction raises no notifications and skips the
        /// setters' side effects. A tool with a Wrong status starts as wrong; otherwise an issued
        /// tool starts as absent. The tag text is the stored tag in uppercase hex, for example 26
        /// as "1A". Without ToolData, every flag stays false and the tag stays null.
        /// </summary>
        public ToolDetectDataDisplay(ToolDetectData detectData)
        {
            mDetectData = detectData;
            if (detectData.ToolData != null)
            {
                mIsWrong = detectData.ToolData.GetToolStatusDisplay(ToolStatuses.Wrong) != null;
                mIsAbsent = detectData.ToolData.IsIssued && !mIsWrong;
                mFlowReturnToChildren = false;
                mReportedColorTagData = detectData.ToolData.ToolInfo.ColorTag;
                mReportedColorTagString = mReportedColorTagData?.ToString("X") ?? string.Empty;
            }
        }

        private bool mReportedAbsent;
        public List<SignatureData> GetSignatureData()
        {
            // Wrong takes precedence over absent. Each region gets its own copy of one fixed
            // ten-entry list (three set entries and seven filler entries), and every region takes
            // its Partial value from IsPartial.
            if (IsWrong)
            {
                mReportedAbsent = false;

                List<ColorData> wrongColors = new List<ColorData>(10);
                wrongColors.Add(new CameraBoard.ColorData(20, 16, 128, 100));
                wrongColors.Add(new CameraBoard.ColorData(60, 16, 128, 100));
                wrongColors.Add(new CameraBoard.ColorData(100, 16, 128, 55));
                for (int i = 3; i < 10; i++)
                {
                    wrongColors.Add(new CameraBoard.ColorData(0, 0, 128, 0));
                }
                var newSignatures = mDetectData.PocketData.Regions.Select(rd =>
                    new SignatureData(10)
                    {
                        CameraRegionID = rd.CameraRegionID,
                        Partial = IsPartial,
                        Colors = wrongColors.ToList()
                    });
                return newSignatures.ToList();
            }
            else
            {
                int regionCutoffIndex;
                int signatureIndex;

                // Index 0 of each region's stored signatures serves the absent state and index 1
                // the present state. A present report therefore needs at least two stored
                // signatures in every region.
                if (IsAbsent)
                {
                    mReportedAbsent = true;
                    signatureIndex = 0;
                }
                else
                {
                    mReportedAbsent = false;
                    signatureIndex = 1;
                }

                // Regions whose index is below the cutoff are marked partial. IsPartial marks all
                // of them, HalfSeen marks the first Count / 2 (for example, regions 0 and 1 of 5),
                // and otherwise none are marked.
                if (IsPartial)
                {
                    regionCutoffIndex = mDetectData.PocketData.Regions.Count;
                }
                else if (HalfSeen)
                {
                    regionCutoffIndex = mDetectData.PocketData.Regions.Count / 2;
                }
                else
                {
                    regionCutoffIndex = 0;
                }
                var newSignatures = mDetectData.PocketData.Regions.Select((rd, index) =>
                    new SignatureData(10)
                    {
                        CameraRegionID = rd.CameraRegionID,
                        Partial = index < regionCutoffIndex,
                        Colors = rd.StoredSignatures[signatureIndex].Colors
                    });

                return newSignatures.ToList();
            }
        }

        public List<SignatureData> GetIdealTrainingSignature(bool isAbsentSig)
        {
            // A new Random is created on each call, and the values are drawn only once. All
            // regions in one result therefore get copies of the same nine generated entries.
            Random r = new Random();
            List<ColorData> idealColors = new List<ColorData>(10);
            byte maxValue = 246;
            if (isAbsentSig)
            {
                mReportedAbsent = true;
                idealColors.Add(new ColorData(20, 16, 128, maxValue));
            }
            else
            {
                mReportedAbsent = false;
                idealColors.Add(new ColorData(0, 0, 128, maxValue));
            }
            // Random.Next excludes its upper bound, so the first byte of each filler entry falls
            // between 0 and 126.
            for (int i = 1; i < 10; i++)
            {
                idealColors.Add(new ColorData((byte)r.Next(0, 127), 0, 128, 1));
            }

            var newSignatures = mDetectData.PocketData.Regions.Select(rd =>
                    new SignatureData(10)
                    {
                        CameraRegionID = rd.CameraRegionID,
                        Partial = IsPartial,
                        Colors = idealColors.ToList()
                    });
            return newSignatures.ToList();
        }
        /// <summary>
        /// Unless reportEvenIfAbsent is set, returns null when the pocket is absent now or was
        /// absent at the last signature report. It returns null when IsPartial is set, whatever the
        /// flag, and also when there are no regions. Otherwise it tags the first region, with one
        /// candidate of count 5000 when a reported tag is set and an empty candidate list when it
        /// is not.
        /// </summary>
        public TagRegionData GetTagData(bool reportEvenIfAbsent)
        {
            if (!reportEvenIfAbsent)
            {
                if (IsAbsent || mReportedAbsent)
                {
                    return null;
                }
            }
            if (IsPartial)
            {
                return null;
            }

            RegionSignature f1 = mDetectData?.PocketData?.Regions?.FirstOrDefault();

            if (f1 != null)
            {
                TagRegionData tagData = new TagRegionData()
                {
                    CameraRegionId = f1.CameraRegionID,
                    TagCandidates = new List<TagCandidate>()
                };
                if (mReportedColorTagData.HasValue)
                {
                    tagData.TagCandidates.Add(new CameraBoard.TagCandidate { Code = mReportedColorTagData.Value, Count = 5000 });
                }

                return tagData;
            }

            return null;
        }
    }
}
