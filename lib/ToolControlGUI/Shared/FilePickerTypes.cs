namespace ToolControlGUI.Shared
{
    /// <summary>The kinds of file a file picker looks for.</summary>
    public enum FilePickerTypes
    {
        /// <summary>Data files (*.bin) of a legacy device, to open.</summary>
        LegacyBinFilesToOpen,
    }

    /// <summary>What the file kinds mean to a file picker.</summary>
    public static class FilePickerTypesExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The file name pattern of the kind (e.g. "*.bin").</summary>
        public static string GetSearchPattern(this FilePickerTypes type)
        {
            switch (type)
            {
                case FilePickerTypes.LegacyBinFilesToOpen:
                default:
                    return "*.bin";
            }
        }
    }
}
