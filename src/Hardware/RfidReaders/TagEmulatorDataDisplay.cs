/*
 * Wraps one ToolDisplay as a bindable row for a tag emulator view, raising PropertyChanged for the
 * two flags the view can change. Absence starts from the tool's issued state, and kit membership
 * is fixed at construction. DisplayName assembles a multi-line label from the tool's name, its
 * issue and status texts, and its tag.
 */
using System;
using System.Linq;
using System.Text;
using ToolControlDatabase.DisplayClasses;

namespace ToolControlDevice.Hardware.RfidReaders
{
    public class TagEmulatorDataDisplay : Common.NotifyPropertyChangedBase
    {
        private bool mIsAbsent;
        private bool mWillScanPortal;
        public readonly ToolDisplay mToolData;

        public bool IsAbsent
        {
            get
            {
                return mIsAbsent;
            }
            set
            {
                // IsAbsent notifies on every set, even when the value is unchanged, unlike
                // WillScanPortal.
                mIsAbsent = value;
                OnPropertyChanged("IsAbsent");
            }
        }

        public bool WillScanPortal
        {
            get
            {
                return mWillScanPortal;
            }

            set
            {
                if (mWillScanPortal != value)
                {
                    mWillScanPortal = value;
                    OnPropertyChanged("WillScanPortal");
                }
            }
        }

        public string Tag { get { return mToolData?.ToolInfo?.Tag; } }

        public bool IsInKit { get; }

        public string DisplayName
        {
            get
            {
                if (mToolData != null)
                {
                    var builder = new StringBuilder();
                    builder.Append(mToolData.DisplayName);

                    if (mToolData.IsIssued)
                    {
                        builder.Append(Environment.NewLine);
                        builder.Append(mToolData.IssuedToolDescriptionString);
                    }

                    if (!string.IsNullOrEmpty(mToolData.StatusDescriptionString))
                    {
                        builder.Append(Environment.NewLine);
                        builder.Append(mToolData.StatusDescriptionString);
                    }

                    builder.Append(Environment.NewLine);
                    builder.Append(Tag);
                    return builder.ToString();
                }

                // A null tool yields this fixed text, and Tag is null as well.
                return "no tool data";
            }
        }

        public TagEmulatorDataDisplay(ToolDisplay toolData)
        {
            mToolData = toolData;
            if (toolData != null)
            {
                // The field is set directly, so construction raises no PropertyChanged for it.
                mIsAbsent = toolData.IsIssued;
            }
            // A tool counts as in a kit when its info has a parent tool ID; a missing tool or
            // missing info gives false.
            IsInKit = toolData?.ToolInfo?.ParentToolID != null;
        }
        public TagEmulatorDataDisplay(ToolDisplay toolData, int? currentEmployeeId, bool setWillScanIfIssued)
            :this(toolData)
        {
            if (setWillScanIfIssued && toolData != null)
            {
                // Because the flag starts false, this raises PropertyChanged only when
                // IsIssuedForEmployee returns true.
                WillScanPortal = toolData.IsIssuedForEmployee(currentEmployeeId);
            }
        }
    }
}
