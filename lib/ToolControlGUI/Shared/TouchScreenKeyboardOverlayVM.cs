using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// An on-screen keyboard asking for one text: keys of a key set, shift (letters), backspace and
    /// clear, up to a maximum length. Finish is enabled while the text passes the validator (any
    /// text without one) and answers the text; Cancel, the closing time or the display clearing
    /// its overlays answer null. A password shows as dots. The callback is called once.
    /// </summary>
    public class TouchScreenKeyboardOverlayVM : AbstractStandardDeviceOverlayVM
    {
        private readonly int mMaxLength;
        private readonly Func<string, bool> mValidator;
        private Action<string> mCallback;
        private string mText;
        private bool mIsShifted;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the keyboard is shown on.</param>
        /// <param name="keySet">The keys offered.</param>
        /// <param name="prompt">What the user is asked to enter.</param>
        /// <param name="initialText">The text the keyboard starts with (cut to the maximum length).</param>
        /// <param name="maxLength">The longest text accepted; 0 or less for no limit.</param>
        /// <param name="callback">Receives the text, or null when none was entered.</param>
        /// <param name="validator">Whether a text may be finished; null accepts any.</param>
        /// <param name="isPassword">Whether the text is shown as dots (and kept out of the log).</param>
        public TouchScreenKeyboardOverlayVM(IDisplayManagerInfo info, TouchScreenKeyboardKeySets keySet, string prompt, string initialText,
            int maxLength, Action<string> callback, Func<string, bool> validator = null, bool isPassword = false)
            : base(prompt, info, displayKeypadOption: false)
        {
            KeySet = keySet;
            mMaxLength = maxLength;
            mCallback = callback;
            mValidator = validator;
            IsPassword = isPassword;
            mText = Limit(initialText ?? string.Empty);

            KeyPressCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && !IsFull,
                ExecuteDelegate = x => PressKey(x as string)
            };
            BackspaceCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && Text.Length > 0,
                ExecuteDelegate = x => Backspace()
            };
            ClearCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && Text.Length > 0,
                ExecuteDelegate = x => Text = string.Empty
            };
            ShiftCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && KeySet.HasLetters(),
                ExecuteDelegate = x => IsShifted = !IsShifted
            };
        }

        public TouchScreenKeyboardKeySets KeySet { get; }

        public bool IsPassword { get; }

        /// <summary>The key rows as shown (letters in upper case while shifted).</summary>
        public IReadOnlyList<IReadOnlyList<string>> KeyRows
        {
            get
            {
                return KeySet.GetKeyRows()
                    .Select(row => (IReadOnlyList<string>)row.Select(c => (IsShifted ? char.ToUpperInvariant(c) : c).ToString()).ToList())
                    .ToList();
            }
        }

        /// <summary>The text entered.</summary>
        public string Text
        {
            get => mText;
            set
            {
                mText = Limit(value ?? string.Empty);
                OnPropertyChanged(nameof(Text));
                OnPropertyChanged(nameof(DisplayText));
                OnPropertyChanged(nameof(IsValid));
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        /// <summary>The text as shown: dots for a password.</summary>
        public string DisplayText => IsPassword ? new string('●', Text.Length) : Text;

        /// <summary>Whether the text may be finished.</summary>
        public bool IsValid => mValidator == null || mValidator(Text);

        /// <summary>Whether the text has reached its maximum length.</summary>
        public bool IsFull => mMaxLength > 0 && Text.Length >= mMaxLength;

        /// <summary>Whether the letter keys type upper case.</summary>
        public bool IsShifted
        {
            get => mIsShifted;
            set
            {
                mIsShifted = value;
                OnPropertyChanged(nameof(IsShifted));
                OnPropertyChanged(nameof(KeyRows));
            }
        }

        /// <summary>Types the key given as parameter (a one-character string).</summary>
        public ICommand KeyPressCommand { get; }

        public ICommand BackspaceCommand { get; }

        public ICommand ClearCommand { get; }

        public ICommand ShiftCommand { get; }

        //---------------------------------------------------------------------------------------------
        protected override bool FinishCommandCanExecute()
        {
            return IsValid;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Answers the text, when it is valid.</summary>
        protected override void FinishCommandExecute()
        {
            if (!IsValid)
            {
                return;
            }
            string text = Text;
            Log.Write($"{UserInstructions}: entered {(IsPassword ? "(password)" : text)}");
            Action<string> callback = Interlocked.Exchange(ref mCallback, null);
            HardCancel(OverlayFinishTypes.OperationCompleted);
            callback?.Invoke(text);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A keyboard that closes without a finished text answers null.</summary>
        protected override void OnFinished()
        {
            base.OnFinished();
            Interlocked.Exchange(ref mCallback, null)?.Invoke(null);
        }

        //---------------------------------------------------------------------------------------------
        private void PressKey(string key)
        {
            if (string.IsNullOrEmpty(key) || IsFull)
            {
                return;
            }
            string typed = IsShifted ? key.ToUpperInvariant() : key;
            Text += typed;
            if (IsShifted)
            {
                // Shift applies to one key, as on a phone keyboard.
                IsShifted = false;
            }
        }

        //---------------------------------------------------------------------------------------------
        private void Backspace()
        {
            if (Text.Length > 0)
            {
                Text = Text.Substring(0, Text.Length - 1);
            }
        }

        //---------------------------------------------------------------------------------------------
        private string Limit(string text)
        {
            return mMaxLength > 0 && text.Length > mMaxLength ? text.Substring(0, mMaxLength) : text;
        }
    }
}
