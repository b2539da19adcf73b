using ToolControlSystem.Enums;

namespace ToolControlGUI
{
    /// <summary>
    /// Where a hot link (a dashboard or report link) leads: the kind of target and the ids that
    /// pick the record it opens (what they mean depends on the kind, e.g. an employee's id and a
    /// tool's id).
    /// </summary>
    public class HotLinkNavigationInfo
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="type">The kind of target.</param>
        /// <param name="id">The record the link opens.</param>
        /// <param name="additionalId">A second record the target needs; 0 when it needs none.</param>
        public HotLinkNavigationInfo(HotLinkTargetTypes type, int id = 0, int additionalId = 0)
        {
            Type = type;
            Id = id;
            AdditionalId = additionalId;
        }

        public HotLinkTargetTypes Type { get; }

        public int Id { get; }

        public int AdditionalId { get; }

        //---------------------------------------------------------------------------------------------
        /// <summary>The link as a log line.</summary>
        public string LogInfo()
        {
            return $"Hot link to {Type} (id {Id}, additional id {AdditionalId})";
        }
    }
}
