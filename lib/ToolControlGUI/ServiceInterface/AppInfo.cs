using System.Reflection;

namespace ToolControlGUI.ServiceInterface
{
    /// <summary>
    /// The running program's version as it is compared with the service's: the program's
    /// informational version (the project's InformationalVersion), else its assembly version.
    /// </summary>
    public static class AppInfo
    {
        private static string sAppVersion;

        //---------------------------------------------------------------------------------------------
        public static string AppVersion
        {
            get
            {
                if (sAppVersion == null)
                {
                    Assembly assembly = typeof(AppInfo).Assembly;
                    string informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                    sAppVersion = string.IsNullOrWhiteSpace(informational) ? assembly.GetName().Version.ToString() : informational;
                }
                return sAppVersion;
            }
        }
    }
}
