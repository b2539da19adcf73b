namespace ToolControlGUI.Properties
{
    /// <summary>
    /// The keys of the GUI library's shared colours and brushes, as the application's resource
    /// dictionary holds them (Application.Current.FindResource(key)). Each property gives its own
    /// name, so callers may write the key as nameof(Resources.X) or as Resources.X.
    /// </summary>
    public static class Resources
    {
        public static string StdAlertColor => nameof(StdAlertColor);
        public static string StdWarningColor => nameof(StdWarningColor);
        public static string StdOkayColor => nameof(StdOkayColor);
        public static string StdAlertBrush => nameof(StdAlertBrush);
        public static string StdWarningBrush => nameof(StdWarningBrush);
        public static string StdOkayBrush => nameof(StdOkayBrush);
        public static string StdNeedsVerifyBrush => nameof(StdNeedsVerifyBrush);
        public static string StdMgdOutBrush => nameof(StdMgdOutBrush);
        public static string StdForegroundBrush => nameof(StdForegroundBrush);
        public static string StdWaitingForEmployeeBrush => nameof(StdWaitingForEmployeeBrush);
        public static string StdWaitingForCourierBrush => nameof(StdWaitingForCourierBrush);
        public static string CandyCaneBrush => nameof(CandyCaneBrush);
        public static string BlackyCaneBrush => nameof(BlackyCaneBrush);
    }
}
