using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;
using Common;
using Common.Timers;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Base of every overlay: a screen shown over the display's main content until it finishes.
    /// <see cref="Launch"/> puts it on top of its display's overlay stack
    /// (<see cref="OverlayManager"/>) and activates it; it finishes (once) through its commands, a
    /// caller, its closing time or the display clearing all overlays, and <see cref="OnFinished"/>
    /// takes it off the stack. Subclasses override <see cref="Activate"/> to start their work and
    /// <see cref="OnFinished"/> to release what they hold, calling the base in both.
    /// </summary>
    public abstract class AbstractOverlayVM : NotifyPropertyChangedBase
    {
        private readonly int mClosingSeconds;
        private readonly Action mCancelAction;
        private OneShotTimer mClosingTimer;
        private int mIsFinished;
        private bool mIsChanged;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="closingSeconds">Seconds after activation at which the overlay cancels itself; 0 never.</param>
        /// <param name="cancelAction">Called when the overlay is cancelled.</param>
        protected AbstractOverlayVM(IDisplayManagerInfo info, int closingSeconds = 0, Action cancelAction = null)
        {
            Info = info;
            mClosingSeconds = closingSeconds;
            mCancelAction = cancelAction;
            CancelCommand = new AdvancedCommand(info?.ErrorHandlerFactory, ConditionLocations.Overlay, alwaysEnabled: true)
            {
                CanExecuteDelegate = x => !IsFinished && CancelCommandCanExecute(),
                ExecuteDelegate = x => CancelCommandExecute()
            };
        }

        /// <summary>The display the overlay is shown on.</summary>
        public IDisplayManagerInfo Info { get; }

        /// <summary>Raised once, after the overlay has finished and left its display.</summary>
        public event EventHandler Finished;

        /// <summary>Cancels the overlay (the Back / Cancel button).</summary>
        public ICommand CancelCommand { get; protected set; }

        /// <summary>Whether the overlay holds changes that finishing it now would lose.</summary>
        public virtual bool IsChanged
        {
            get => mIsChanged;
            set
            {
                mIsChanged = value;
                OnPropertyChanged(nameof(IsChanged));
            }
        }

        /// <summary>True once the overlay has finished.</summary>
        public bool IsFinished => Volatile.Read(ref mIsFinished) != 0;

        /// <summary>How the overlay finished; null until it has.</summary>
        public OverlayFinishTypes? FinishType { get; private set; }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Shows the overlay on top of its display's overlays and activates it. Without a display
        /// that shows overlays the overlay is logged and finished at once.
        /// </summary>
        public void Launch()
        {
            OverlayManager manager = OverlayManager.For(Info);
            if (manager == null)
            {
                Log.Write(Log.Type.Warning, $"No display to show overlay {GetType().Name}; finishing it");
                HardCancel(OverlayFinishTypes.Other);
                return;
            }
            manager.Show(this);
            Activate();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Starts the overlay's work once it is shown; the base starts its closing time.</summary>
        public virtual void Activate()
        {
            if (mClosingSeconds > 0 && !IsFinished)
            {
                mClosingTimer = new OneShotTimer(OnClosingTimerElapsed, mClosingSeconds * 1000);
                mClosingTimer.Start();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Finishes the overlay at once with <paramref name="finishType"/> (no questions asked of it),
        /// unless it has finished already.
        /// </summary>
        public void HardCancel(OverlayFinishTypes finishType = OverlayFinishTypes.Other)
        {
            if (Interlocked.Exchange(ref mIsFinished, 1) != 0)
            {
                return;
            }
            FinishType = finishType;
            Log.Write($"Overlay {GetType().Name} finished: {finishType}");
            OnPropertyChanged(nameof(IsFinished));
            OnFinished();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether Cancel is enabled; by default it is.</summary>
        protected virtual bool CancelCommandCanExecute()
        {
            return true;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Cancels the overlay: calls the cancel action, then finishes as cancelled by the operator.</summary>
        protected virtual void CancelCommandExecute()
        {
            if (!IsFinished)
            {
                mCancelAction?.Invoke();
            }
            HardCancel(OverlayFinishTypes.Operator);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Called once as the overlay finishes (and by subclasses that close themselves): stops the
        /// closing time, removes the property handlers added with
        /// <see cref="AddPropertyChangeHandler"/> and takes the overlay off its display.
        /// </summary>
        protected virtual void OnFinished()
        {
            Interlocked.Exchange(ref mIsFinished, 1);
            FinishType = FinishType ?? OverlayFinishTypes.OperationCompleted;
            mClosingTimer?.Dispose();
            mClosingTimer = null;
            RemoveAllPropertyChangeHandlers();
            OverlayManager.For(Info)?.Remove(this);
            ThreadHelper.RefreshCommandCanExecute();
            Interlocked.Exchange(ref Finished, null)?.Invoke(this, EventArgs.Empty);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The closing time ran out: the overlay is cancelled, as by its Cancel button.</summary>
        private void OnClosingTimerElapsed()
        {
            if (!IsFinished)
            {
                Log.Write($"Overlay {GetType().Name} closing after {mClosingSeconds} s");
                CancelCommandExecute();
            }
        }
    }
}
