/*
 * Holds the outcome of device initialization, including login permission, any error, database
 * connection, parameters, configuration, program mutex, gui type and config overrides. LogInfo
 * renders part of this as diagnostic text.
 */
using System.Data.Common;
using System.Text;
using System.Threading;
using ToolControlGUI;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlDevice
{
    public class InitializeResults
    {
        public bool UserCanLogIn;

        public ToolControlException InitializationError;

        public DbConnectionStringBuilder DbConnectionString;

        public WcfDeviceParameters Parameters;

        public WcfConfig Config;

        public Mutex ProgramMutex;

        public GuiTypes GuiType;

        public DeviceConfigOverrideFileSettings ConfigOverrides;

        /// <summary>
        /// Writes one line per part, with a placeholder for null Parameters, Config and
        /// ConfigOverrides. The error line appears only when an error exists. DbConnectionString,
        /// ProgramMutex and GuiType are not written.
        /// </summary>
        public string LogInfo()
        {
            StringBuilder results = new StringBuilder();
            results.AppendLine($"{nameof(UserCanLogIn)} = {UserCanLogIn}; ");
            if (InitializationError != null)
            {
                results.AppendLine($"{nameof(InitializationError)} = {InitializationError}; ");
            }
            if (Parameters != null)
            {
                results.AppendLine(Parameters.LogInfo());
            }
            else
            {
                results.AppendLine("Parameters was null");
            }
            if (Config != null)
            {
                results.AppendLine($"effective config: {Config.LogInfo()}");
            }
            else
            {
                results.AppendLine("Config was null");
            }
            results.AppendLine($"ConfigOverrides: {ConfigOverrides?.LogInfo() ?? "null"}");
            return results.ToString();
        }
    }
}
