using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    /// <summary>
    /// A ToolControlException for values that failed validation: it carries every
    /// <see cref="ValidationError"/> found, so callers can look for the one they can handle and
    /// gather errors from several checks into one. Its condition is InvalidValue at the given
    /// location, with the errors as details.
    /// </summary>
    public class ToolControlValidationException : ToolControlException
    {
        /// <summary>The values that failed, in the order they were found.</summary>
        public IReadOnlyList<ValidationError> ValidationErrors { get; }

        //---------------------------------------------------------------------------------------------
        public ToolControlValidationException(ConditionLocations location, IEnumerable<ValidationError> validationErrors)
            : base(new ConditionInfo(ConditionCodes.InvalidValue, location, Describe(validationErrors)))
        {
            ValidationErrors = (validationErrors ?? Enumerable.Empty<ValidationError>()).ToList().AsReadOnly();
        }

        //---------------------------------------------------------------------------------------------
        private static string Describe(IEnumerable<ValidationError> validationErrors)
        {
            return string.Join("; ", (validationErrors ?? Enumerable.Empty<ValidationError>()).Select(e => e.LogInfo()));
        }
    }
}
