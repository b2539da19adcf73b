using ToolControlSystem.Enums;

namespace ToolControlGUI.Tools
{
    /// <summary>What the ways of issuing a part number imply.</summary>
    public static class IssueBehaviorHelper
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Whether tools of that kind are durable: issued and returned as the same item (a single
        /// tool or a kit), so one can take another's place in a pocket.
        /// </summary>
        public static bool IsDurable(IssueBehavior issueBehavior)
        {
            return issueBehavior == IssueBehavior.Individual || issueBehavior == IssueBehavior.Kit;
        }
    }
}
