using System;
using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Common;
using Microsoft.Practices.Composite.Events;
using ToolControlSystem.Enums;

namespace ToolControlGUI.HardwareInterfaces
{
    /// <summary>
    /// Picks up badge readers that type like a keyboard: a burst of at least
    /// <see cref="MIN_SCAN_LENGTH"/> characters, each within <see cref="MAX_KEY_GAP_MILLISECONDS"/>
    /// of the last and ended by Enter, is published as a scan of the computer's badge reader.
    /// Slower typing is a person's and is left alone; keys are only watched, never taken from the
    /// screen. Without a running window (no WPF application) there is nothing to listen to.
    /// </summary>
    public class KeyboardListener : IDisposable
    {
        public const int MIN_SCAN_LENGTH = 4;
        public const int MAX_KEY_GAP_MILLISECONDS = 50;

        private readonly IEventAggregator mEventManager;
        private readonly ScanBurst mBurst = new ScanBurst();
        private InputManager mInputManager;

        //---------------------------------------------------------------------------------------------
        public KeyboardListener(IEventAggregator eventManager)
        {
            mEventManager = eventManager;
            if (Application.Current == null)
            {
                Log.Write(Log.Type.Warning, "No WPF application: keyboard badge scans are not listened to");
                return;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                mInputManager = InputManager.Current;
                mInputManager.PreProcessInput += OnPreProcessInput;
            });
        }

        //---------------------------------------------------------------------------------------------
        public void Dispose()
        {
            InputManager inputManager = mInputManager;
            mInputManager = null;
            if (inputManager != null)
            {
                inputManager.Dispatcher.Invoke(() => inputManager.PreProcessInput -= OnPreProcessInput);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void OnPreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            InputEventArgs input = e.StagingItem.Input;
            string scan = null;
            if (input is TextCompositionEventArgs text && text.RoutedEvent == TextCompositionManager.TextInputEvent)
            {
                scan = mBurst.Add(text.Text, Stopwatch.GetTimestamp());
            }
            else if (input is KeyEventArgs key && key.RoutedEvent == Keyboard.KeyDownEvent && (key.Key == Key.Enter || key.Key == Key.Return))
            {
                scan = mBurst.Add("\r", Stopwatch.GetTimestamp());
            }
            if (scan != null)
            {
                var data = new UserScanData(scan, UserScanSources.ComputerBadgeReader);
                Log.Write("Keyboard badge scan: " + data.LogInfo());
                mEventManager.GetEvent<UserScanReceivedEvent>().Publish(data);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Collects typed text into bursts: <see cref="Add"/> answers the burst when Enter ends one
        /// that is long and fast enough, else null.
        /// </summary>
        public class ScanBurst
        {
            private readonly StringBuilder mText = new StringBuilder();
            private long mLastTimestamp;

            //---------------------------------------------------------------------------------------------
            /// <param name="text">The typed text ("\r" or "\n" for Enter).</param>
            /// <param name="timestamp">When it was typed, in Stopwatch ticks.</param>
            public string Add(string text, long timestamp)
            {
                bool inTime = mText.Length > 0 && (timestamp - mLastTimestamp) * 1000 / Stopwatch.Frequency <= MAX_KEY_GAP_MILLISECONDS;
                mLastTimestamp = timestamp;
                if (text == "\r" || text == "\n")
                {
                    string scan = inTime && mText.Length >= MIN_SCAN_LENGTH ? mText.ToString() : null;
                    mText.Clear();
                    return scan;
                }
                if (!inTime)
                {
                    mText.Clear();
                }
                foreach (char c in text)
                {
                    if (!char.IsControl(c))
                    {
                        mText.Append(c);
                    }
                }
                return null;
            }
        }
    }
}
