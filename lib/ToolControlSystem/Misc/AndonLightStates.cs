namespace ToolControlSystem.Misc
{
    /// <summary>The colour an andon (stack) light shows for a device location; see AndonLightMonitor.</summary>
    public enum AndonLightStates
    {
        Green = 0,
        Yellow = 1,
        Red = 2
    }
}
