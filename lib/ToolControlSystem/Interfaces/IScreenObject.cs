namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// An object the screens can offer for choosing: its id and the text a button or list row
    /// shows for it.
    /// </summary>
    public interface IScreenObject : I_IdObject
    {
        string DisplayName { get; }
    }
}
