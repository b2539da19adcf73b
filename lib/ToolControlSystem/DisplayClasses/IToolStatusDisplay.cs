using ToolControlSystem.Wcf;

namespace ToolControlSystem.DisplayClasses
{
    /// <summary>A status shown on a tool line: its kind and whether it still holds.</summary>
    public interface IToolStatusDisplay
    {
        /// <summary>The kind of status.</summary>
        WcfStatusType StatusType { get; }

        /// <summary>False once the status was cleared.</summary>
        bool IsActive { get; }
    }
}
