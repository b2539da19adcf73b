using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlGUI
{
    /// <summary>
    /// Runs work off the calling thread for the screens and the hardware layers.
    /// </summary>
    public static class ThreadHelper
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Runs the action on a worker thread; an exception it throws is logged.</summary>
        public static Task BackgroundTaskWithExceptionLoggingAsync(Action action)
        {
            return Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Log.Write(ex);
                }
            });
        }
    

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Makes the language the culture of the screens: of threads started from now on, and of the
        /// calling thread unless <paramref name="onlyNewThreads"/> is set.
        /// </summary>
        public static void SetGuiCulture(Languages language, bool onlyNewThreads = false)
        {
            CultureInfo culture = CultureInfo.GetCultureInfo(GetCultureName(language));
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            if (!onlyNewThreads)
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = culture;
            }
            Log.Write($"GUI culture set to {culture.Name}");
        }

        //---------------------------------------------------------------------------------------------
        private static string GetCultureName(Languages language)
        {
            switch (language)
            {
                case Languages.English:
                default:
                    return "en-US";
            }
        }
    }
}
