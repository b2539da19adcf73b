using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    /// <summary>
    /// A value that failed validation: the item it belongs to, what is wrong, which field, the
    /// value, and for a value that must be unique the item that already has it. The service sends
    /// these in its faults, the device makes them itself.
    /// </summary>
    [DataContract]
    public class ValidationError
    {
        [DataMember] public int ItemId { get; private set; }
        [DataMember] public ValidationErrorTypes Type { get; private set; }
        [DataMember] public FieldTypes Field { get; private set; }
        [DataMember] public string ViolationValue { get; private set; }
        /// <summary>The item that already has the value, for a value that must be unique; else null.</summary>
        [DataMember] public int? UniqueOwnerId { get; private set; }
        [DataMember(Name = "Details")] private string mDetails;

        //---------------------------------------------------------------------------------------------
        public ValidationError(int itemId, ValidationErrorTypes type, FieldTypes field, string violationValue, string details)
        {
            ItemId = itemId;
            Type = type;
            Field = field;
            ViolationValue = violationValue;
            mDetails = details;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A value another item (<paramref name="uniqueOwnerId"/>) already has, where it must be unique.</summary>
        public ValidationError(int itemId, FieldTypes field, int uniqueOwnerId, string violationValue, string details)
            : this(itemId, ValidationErrorTypes.NotUnique, field, violationValue, details)
        {
            UniqueOwnerId = uniqueOwnerId;
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"{nameof(ValidationError)}: {Type} {Field} of item {ItemId}: '{ViolationValue}'"
                   + (UniqueOwnerId.HasValue ? $", owned by item {UniqueOwnerId}" : "")
                   + (string.IsNullOrEmpty(mDetails) ? "" : $" ({mDetails})");
        }
    }
}
