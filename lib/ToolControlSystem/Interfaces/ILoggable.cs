namespace ToolControlSystem.Interfaces
{
    /// <summary>Something that can describe itself in one line of the log.</summary>
    public interface ILoggable
    {
        string LogInfo();
    }
}
