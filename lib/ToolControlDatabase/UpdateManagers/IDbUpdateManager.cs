using ToolControlDatabase.ChangeLogging;

namespace ToolControlDatabase.UpdateManagers
{
    /// <summary>Applies one change to the device database, on the open connection of the log info.</summary>
    public interface IDbUpdateManager
    {
        /// <summary>Writes the change through <see cref="LogInfo.DbConnection"/>, which it leaves open.</summary>
        void ManageUpdate(LogInfo logInfo);
    }
}
