using System;
using Common;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI
{
    /// <summary>
    /// Runs work and turns the exceptions it throws into a condition: a ToolControlException
    /// carries its own; any other exception becomes an Exception condition at the caller's
    /// location. The condition is logged and then shown to the user or handed to a callback.
    /// </summary>
    public static class ExceptionHelper
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Runs the action; an exception it throws is logged and shown as an error message overlay
        /// on <paramref name="info"/>, after which <paramref name="errorCallback"/> runs.
        /// </summary>
        public static void ExceptionDisplayHandler(ConditionLocations location, IDisplayManagerInfo info, Action action, Action errorCallback = null)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ConditionInfo condition = LogException(location, ex);
                new ErrorMessageOverlayVM(condition, info).Launch();
                errorCallback?.Invoke();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Runs the action; an exception it throws is logged and its condition handed to
        /// <paramref name="errorCallback"/> (when there is one).
        /// </summary>
        public static void ExceptionHandlerErrorCallback(ConditionLocations location, Action<ConditionInfo> errorCallback, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ConditionInfo condition = LogException(location, ex);
                errorCallback?.Invoke(condition);
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The text shown to the user for the condition an exception carries.</summary>
        public static string DisplayStringForToolControlException(ToolControlException exception)
        {
            return exception?.Condition?.DisplayString() ?? exception?.Message ?? string.Empty;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The condition of an exception, logged with the exception.</summary>
        internal static ConditionInfo LogException(ConditionLocations location, Exception ex)
        {
            ConditionInfo condition = GetCondition(location, ex);
            Log.Write(Log.Type.Error, $"{condition.LogInfo()} ({location}): {ex}");
            return condition;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The condition an exception carries: its own for a ToolControlException (also when wrapped
        /// once, as by a task), otherwise an Exception condition at <paramref name="location"/> with
        /// the exception's message.
        /// </summary>
        internal static ConditionInfo GetCondition(ConditionLocations location, Exception ex)
        {
            if (ex is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
            {
                ex = aggregate.InnerExceptions[0];
            }
            if (ex is ToolControlException toolControlException && toolControlException.Condition != null)
            {
                return toolControlException.Condition;
            }
            if (ex?.InnerException is ToolControlException inner && inner.Condition != null)
            {
                return inner.Condition;
            }
            return new ConditionInfo(ConditionCodes.Exception, location, ex?.Message);
        }
    }
}
