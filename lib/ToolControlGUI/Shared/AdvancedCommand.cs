using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// The command of the screens' buttons: runs <see cref="ExecuteDelegate"/> through the display's
    /// error handler (so an exception becomes a log line and, by the handler type, a message to the
    /// user naming the command's location), and asks <see cref="CanExecuteDelegate"/> whether it
    /// can run. While a command that updates the operating mode runs, the display is busy and the
    /// other commands that are not always enabled cannot run; buttons re-query when
    /// <see cref="ThreadHelper.RefreshCommandCanExecute"/> is called, when a command starts and
    /// ends, and after user input. Execute runs whether or not CanExecute allows it (callers that care ask first).
    /// </summary>
    public class AdvancedCommand : ICommand
    {
        private static readonly List<WeakReference<AdvancedCommand>> mAllCommands = new List<WeakReference<AdvancedCommand>>();
        private static int mBusyCount;

        private readonly IErrorHandlerFactory mErrorHandlerFactory;
        private readonly ConditionLocations mCondition;
        private readonly HandlerType mHandlerType;
        private readonly bool mUpdateDeviceOperatingMode;
        private readonly bool mAlwaysEnabled;

        //---------------------------------------------------------------------------------------------
        /// <param name="errorHandlerFactory">The error handler of the display the command belongs to.</param>
        /// <param name="condition">The location named when the command fails.</param>
        /// <param name="handlerType">How the work runs and how its errors are handled.</param>
        /// <param name="updateDeviceOperatingMode">Whether the display counts as busy while the command runs.</param>
        /// <param name="alwaysEnabled">Whether the command can run while the display is busy.</param>
        public AdvancedCommand(IErrorHandlerFactory errorHandlerFactory, ConditionLocations condition,
            HandlerType handlerType = HandlerType.Default, bool updateDeviceOperatingMode = true, bool alwaysEnabled = false)
        {
            mErrorHandlerFactory = errorHandlerFactory;
            mCondition = condition;
            mHandlerType = handlerType;
            mUpdateDeviceOperatingMode = updateDeviceOperatingMode;
            mAlwaysEnabled = alwaysEnabled;
            lock (mAllCommands)
            {
                mAllCommands.Add(new WeakReference<AdvancedCommand>(this));
            }
        }

        /// <summary>Whether the command can run for a parameter; null means always.</summary>
        public Func<object, bool> CanExecuteDelegate { get; set; }

        /// <summary>The work of the command.</summary>
        public Action<object> ExecuteDelegate { get; set; }

        /// <summary>
        /// Raised on <see cref="ThreadHelper.RefreshCommandCanExecute"/>, and, as for WPF's own
        /// commands, whenever WPF suggests a re-query (after user input).
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                mCanExecuteChanged += value;
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                mCanExecuteChanged -= value;
                CommandManager.RequerySuggested -= value;
            }
        }

        private EventHandler mCanExecuteChanged;

        //---------------------------------------------------------------------------------------------
        /// <summary>True while a command that updates the operating mode is running.</summary>
        public static bool IsDisplayBusy => Volatile.Read(ref mBusyCount) > 0;

        //---------------------------------------------------------------------------------------------
        public bool CanExecute(object parameter)
        {
            if (!mAlwaysEnabled && IsDisplayBusy)
            {
                return false;
            }
            return CanExecuteDelegate?.Invoke(parameter) ?? true;
        }

        //---------------------------------------------------------------------------------------------
        public void Execute(object parameter)
        {
            Action<object> work = ExecuteDelegate;
            if (work == null)
            {
                return;
            }

            Action run = () =>
            {
                BeginBusy();
                try
                {
                    work(parameter);
                }
                finally
                {
                    EndBusy();
                }
            };

            if (mErrorHandlerFactory == null)
            {
                ExceptionHelper.ExceptionHandlerErrorCallback(mCondition, null, run);
            }
            else
            {
                mErrorHandlerFactory(run, mCondition, mHandlerType);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Raises CanExecuteChanged of every live command (on the calling thread).</summary>
        internal static void RaiseCanExecuteChangedForAll()
        {
            var live = new List<AdvancedCommand>();
            lock (mAllCommands)
            {
                mAllCommands.RemoveAll(reference =>
                {
                    if (reference.TryGetTarget(out AdvancedCommand command))
                    {
                        live.Add(command);
                        return false;
                    }
                    return true;
                });
            }
            foreach (AdvancedCommand command in live)
            {
                command.mCanExecuteChanged?.Invoke(command, EventArgs.Empty);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void BeginBusy()
        {
            if (mUpdateDeviceOperatingMode && Interlocked.Increment(ref mBusyCount) == 1)
            {
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        //---------------------------------------------------------------------------------------------
        private void EndBusy()
        {
            if (mUpdateDeviceOperatingMode && Interlocked.Decrement(ref mBusyCount) == 0)
            {
                ThreadHelper.RefreshCommandCanExecute();
            }
        }
    }
}
