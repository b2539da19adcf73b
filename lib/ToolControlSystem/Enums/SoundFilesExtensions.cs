using System.Globalization;

namespace ToolControlSystem.Enums
{
    /// <summary>
    /// The text that goes with a sound, for screens that show what the device says.
    /// </summary>
    public static class SoundFilesExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The sound's text in the language (the enum text of <see cref="LocalizedEnumConverter"/>),
        /// with the arguments put into its {n} placeholders when any are given.
        /// </summary>
        public static string GetLocalizedText(this SoundFiles sound, Languages language, params object[] formatArgs)
        {
            string text = LocalizedEnumConverter.GetText(typeof(SoundFiles), sound);
            if (formatArgs == null || formatArgs.Length == 0)
            {
                return text;
            }

            return string.Format(GetCulture(language), text, formatArgs);
        }

        //---------------------------------------------------------------------------------------------
        private static CultureInfo GetCulture(Languages language)
        {
            switch (language)
            {
                case Languages.English:
                default:
                    return CultureInfo.GetCultureInfo("en-US");
            }
        }
    }
}
