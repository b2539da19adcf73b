namespace ToolControlSystem.Interfaces
{
    /// <summary>An object known by a number: a record's id, a value's code.</summary>
    public interface I_IdObject
    {
        int Id { get; }
    }
}
