using System;
using ToolControlSystem.Enums;

namespace ToolControlGUI
{
    /// <summary>
    /// A display's error handler: runs <paramref name="action"/> as <paramref name="handlerType"/>
    /// says (the display's default when null), turning an exception into a log line and, unless the
    /// type is log-only, an error message overlay naming <paramref name="location"/>. Callers invoke
    /// it directly (<c>Info.ErrorHandlerFactory(action, location)</c>), through Invoke, or wrap work
    /// for later with the Get extensions.
    /// </summary>
    public delegate void IErrorHandlerFactory(Action action, ConditionLocations location, HandlerType? handlerType = null);

    /// <summary>Wraps work in a display's error handler, to be run later.</summary>
    public static class ErrorHandlerFactoryExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>An action that runs <paramref name="action"/> through the error handler.</summary>
        public static Action Get(this IErrorHandlerFactory factory, Action action, ConditionLocations location, HandlerType? handlerType = null)
        {
            return () => factory(action, location, handlerType);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A callback that runs <paramref name="action"/> with its argument through the error handler.</summary>
        public static Action<T> Get<T>(this IErrorHandlerFactory factory, Action<T> action, ConditionLocations location, HandlerType? handlerType = null)
        {
            return argument => factory(() => action(argument), location, handlerType);
        }
    }
}
