using System.Runtime.Serialization;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// An employee: who logs in with a badge, and whose name the device shows and speaks. Employees
    /// are offered for choosing on the screens as themselves (id and display name).
    /// </summary>
    [DataContract]
    public class WcfEmployee : IScreenObject
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string FirstName { get; set; }
        [DataMember] public string LastName { get; set; }
        [DataMember] public string DisplayName { get; set; }
        /// <summary>The employee's own badge credential.</summary>
        [DataMember] public string Badge { get; set; }
        /// <summary>A badge lent to the employee for a while; null when there is none.</summary>
        [DataMember] public WcfBadge TemporaryBadge { get; set; }
        [DataMember] public int? HomeLocationId { get; set; }
        /// <summary>The language the device switches to while the employee is logged in; null keeps the device's own.</summary>
        [DataMember] public Languages? Language { get; set; }
    }
}
