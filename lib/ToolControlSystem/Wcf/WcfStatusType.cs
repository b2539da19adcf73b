using System;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>A kind of status a tool can be given (e.g. missing, broken).</summary>
    [DataContract]
    public class WcfStatusType
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }

        /// <summary>When a tool carrying this status is returned, the user is offered to clear it.</summary>
        [DataMember] public bool ReturnClearPrompt { get; set; }

        /// <summary>
        /// The name users see: the status's own name, or for a built-in status without one the text
        /// of its <see cref="ToolStatuses"/> value.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Name))
                {
                    return Name;
                }

                return Enum.IsDefined(typeof(ToolStatuses), Id)
                    ? LocalizedEnumConverter.GetText(typeof(ToolStatuses), (ToolStatuses)Id)
                    : Id.ToString();
            }
        }
    }
}
