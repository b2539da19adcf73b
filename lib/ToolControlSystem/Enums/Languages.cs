// No caller in src/ names a member; English is the language of GUIStrings.
namespace ToolControlSystem.Enums
{
    public enum Languages
    {
        English = 0
    }
}
