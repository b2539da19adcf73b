// Member names are those the first-commit callers in src/ use.
// Where callers use several names for one meaning, the names share one value.
namespace ToolControlGUI
{
    /// <summary>
    /// How an error handler (<see cref="IErrorHandlerFactory"/>, AdvancedCommand) treats the work it
    /// runs and the exceptions that work throws.
    /// </summary>
    public enum HandlerType
    {
        /// <summary>Runs the work on the calling thread; an exception is logged and shown to the user.</summary>
        Default = 0,
        GUI = Default,
        GUIErrorHandler = Default,
        GUIResponseHandler = Default,
        NotifyUser = Default,
        ButtonPress = Default,
        Touch = Default,
        WPF = Default,
        Ui = Default,
        Simple = Default,
        Single = Default,
        Both = Default,
        Cancel = Default,
        CommandCanExecute = Default,
        CommandController = Default,
        DeviceManagers = Default,
        DoorOutput = Default,
        HardwareWarnings = Default,
        OPERATOR_RETRY_ABORT_CANCEL = Default,
        NumberOfRetries = Default,
        LIST_ADD = Default,
        Database = Default,
        FunctionCallForQueue = Default,

        /// <summary>Runs the work on the calling thread; an exception is only logged.</summary>
        Log = 1,
        NonFatal = Log,
        None = Log,

        /// <summary>Runs the work on a worker thread and returns at once; an exception is logged and shown.</summary>
        FireAndForget = 2,
    }
}
