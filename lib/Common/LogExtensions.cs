namespace Common
{
    /// <summary>Start-up of the program's log.</summary>
    public static class LogExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Sends the log to a file in the given folder, creating the folder if needed.</summary>
        public static void InitializeLog(string directory)
        {
            Log.SetDirectory(directory);
            Log.Write(Log.Type.Important, $"Log started in {directory}");
        }
    }
}
