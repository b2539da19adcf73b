using System;
using System.Threading.Tasks;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared.ErrorHandlers
{
    /// <summary>
    /// The error handler of one display: <see cref="Handle"/> is what the display hands out as its
    /// <see cref="IErrorHandlerFactory"/>. Shown errors go to the display's overlays.
    /// </summary>
    public class ErrorHandlerFactory
    {
        private readonly IDisplayManagerInfo mInfo;
        private readonly HandlerType mDefaultHandlerType;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display that shows the errors.</param>
        /// <param name="defaultHandlerType">The handling of work given no handler type.</param>
        public ErrorHandlerFactory(IDisplayManagerInfo info, HandlerType defaultHandlerType = HandlerType.Default)
        {
            mInfo = info;
            mDefaultHandlerType = defaultHandlerType;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the action with the handling <paramref name="handlerType"/> names.</summary>
        public void Handle(Action action, ConditionLocations location, HandlerType? handlerType = null)
        {
            switch (handlerType ?? mDefaultHandlerType)
            {
                case HandlerType.Log:
                    try
                    {
                        action();
                    }
                    catch (Exception ex)
                    {
                        ExceptionHelper.LogException(location, ex);
                    }
                    break;
                case HandlerType.FireAndForget:
                    Task.Run(() => ExceptionHelper.ExceptionDisplayHandler(location, mInfo, action));
                    break;
                default:
                    ExceptionHelper.ExceptionDisplayHandler(location, mInfo, action);
                    break;
            }
        }
    }
}
