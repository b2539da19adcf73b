using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Diagnostics
{
    /// <summary>
    /// One row of a diagnostics screen: a step (or a heading, or a line of instructions) with a
    /// title, lines of details, whether it is running, its elapsed time and, once finished, its
    /// outcome (<see cref="Result"/> and <see cref="State"/>). A row that allows auto-finish has no
    /// outcome of its own: the screen finishes it as passed when a later row is added or the
    /// screen closes. Rows may be updated from any thread.
    /// </summary>
    public class DiagnosticTestMonitor : NotifyPropertyChangedBase, IDisposable
    {
        private readonly object mLock = new object();
        private readonly StringBuilder mDetails = new StringBuilder();
        private readonly Stopwatch mStopwatch = new Stopwatch();
        private Timer mElapsedTimer;
        private ConditionInfo mResult;
        private DiagnosticsTestStateValues? mState;
        private bool mIsRunning;
        private int mSubKey;

        //---------------------------------------------------------------------------------------------
        /// <param name="key">Which step the row is (the screen's own numbering).</param>
        /// <param name="title">The row's title.</param>
        /// <param name="location">The location its outcome names.</param>
        /// <param name="hasTimer">Whether the row shows its elapsed time while it runs.</param>
        /// <param name="allowAutoFinish">Whether the screen may finish the row as passed on its own.</param>
        public DiagnosticTestMonitor(int key, string title, ConditionLocations location = ConditionLocations.Overlay,
            bool hasTimer = true, bool allowAutoFinish = false)
        {
            Key = key;
            Title = title;
            Location = location;
            HasTimer = hasTimer;
            AllowAutoFinish = allowAutoFinish;
        }

        /// <summary>Which step the row is.</summary>
        public int Key { get; }

        /// <summary>A number the owner keeps with the row (e.g. the step of a worker's progress).</summary>
        public int SubKey
        {
            get => mSubKey;
            set
            {
                mSubKey = value;
                OnPropertyChanged(nameof(SubKey));
            }
        }

        public string Title { get; }

        /// <summary>The location the row's outcome names.</summary>
        public ConditionLocations Location { get; }

        public bool HasTimer { get; }

        public bool AllowAutoFinish { get; }

        /// <summary>The lines of details, one a line.</summary>
        public string DetailInfo
        {
            get
            {
                lock (mLock)
                {
                    return mDetails.ToString();
                }
            }
        }

        /// <summary>Whether the row has started and not finished.</summary>
        public bool IsRunning => mIsRunning;

        /// <summary>Whether the row has finished.</summary>
        public bool IsFinished => mState.HasValue;

        /// <summary>The outcome's kind; null until the row has finished.</summary>
        public DiagnosticsTestStateValues? State => mState;

        /// <summary>The time the row has run (until it finished).</summary>
        public TimeSpan Elapsed => mStopwatch.Elapsed;

        /// <summary>The elapsed time as shown ("12.3 s"); empty for a row without a timer or not started.</summary>
        public string ElapsedText => HasTimer && (mIsRunning || mStopwatch.ElapsedTicks > 0) ? $"{Elapsed.TotalSeconds:0.0} s" : string.Empty;

        /// <summary>
        /// The row's outcome: its condition, location and details. Until the row finishes it reads
        /// as an unknown error ("not finished").
        /// </summary>
        public ConditionInfo Result
        {
            get
            {
                return mResult ?? new ConditionInfo(ConditionCodes.UnknownError, Location, "not finished");
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Starts the row (its elapsed time runs from now).</summary>
        /// <param name="log">Whether the start is written to the log.</param>
        public void Start(bool log = false)
        {
            lock (mLock)
            {
                mState = null;
                mResult = null;
                mIsRunning = true;
                mStopwatch.Restart();
                if (HasTimer && mElapsedTimer == null)
                {
                    mElapsedTimer = new Timer(x => OnPropertyChanged(nameof(ElapsedText)), null, 1000, 1000);
                }
            }
            if (log)
            {
                Log.Write($"Diagnostics: {Title} started");
            }
            RaiseStateChanged();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Finishes the row with <paramref name="condition"/>: passed for a success code, failed
        /// otherwise. <paramref name="details"/> become the outcome's details (the row's own lines
        /// stay as they are).
        /// </summary>
        /// <param name="autoFinish">Whether the step ended on its own course; such outcomes are written to the log.</param>
        public void Finish(ConditionCodes condition = ConditionCodes.Success, string details = null, bool autoFinish = false)
        {
            Complete(new ConditionInfo(condition, Location, details), StateOf(condition), autoFinish);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Finishes the row with the outcome: passed for a success code, failed otherwise.</summary>
        public void Finish(ConditionInfo condition)
        {
            condition = condition ?? new ConditionInfo(ConditionCodes.Success, Location);
            Complete(condition, StateOf(condition.Condition), false);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds a line of details.</summary>
        public void UpdateDetails(string details)
        {
            lock (mLock)
            {
                if (mDetails.Length > 0)
                {
                    mDetails.AppendLine();
                }
                mDetails.Append(details);
            }
            OnPropertyChanged(nameof(DetailInfo));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Replaces the details with one line.</summary>
        public void ReplaceDetails(string details)
        {
            lock (mLock)
            {
                mDetails.Clear();
                mDetails.Append(details);
            }
            OnPropertyChanged(nameof(DetailInfo));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Stops the elapsed-time display.</summary>
        public void Dispose()
        {
            lock (mLock)
            {
                mElapsedTimer?.Dispose();
                mElapsedTimer = null;
            }
        }

        //---------------------------------------------------------------------------------------------
        public override string ToString()
        {
            return $"{Title}: {(IsFinished ? Result.LogInfo() : IsRunning ? "running" : "not started")}";
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Finishes the row with the outcome and the state given.</summary>
        protected void Complete(ConditionInfo result, DiagnosticsTestStateValues state, bool log)
        {
            lock (mLock)
            {
                mStopwatch.Stop();
                mElapsedTimer?.Dispose();
                mElapsedTimer = null;
                mIsRunning = false;
                mResult = result;
                mState = state;
            }
            if (log)
            {
                Log.Write($"Diagnostics: {Title} finished {state}: {result.LogInfo()}");
            }
            RaiseStateChanged();
            OnPropertyChanged(nameof(Result));
        }

        //---------------------------------------------------------------------------------------------
        private static DiagnosticsTestStateValues StateOf(ConditionCodes condition)
        {
            return condition == ConditionCodes.Success ? DiagnosticsTestStateValues.Success : DiagnosticsTestStateValues.Failure;
        }

        //---------------------------------------------------------------------------------------------
        private void RaiseStateChanged()
        {
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(IsFinished));
            OnPropertyChanged(nameof(State));
            OnPropertyChanged(nameof(ElapsedText));
        }
    }
}
