using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The detail of every fault the service sends (FaultException&lt;CustomFault&gt;): the
    /// condition that ended the operation and, when records were rejected, why each was.
    /// </summary>
    [DataContract]
    public class CustomFault
    {
        [DataMember] private ConditionCodes mCode;
        [DataMember] private ConditionLocations mLocation;
        [DataMember] private string mDetails;

        /// <summary>The rejected values; null or empty when no record was rejected.</summary>
        [DataMember] public ValidationError[] ValidationErrors { get; set; }

        //---------------------------------------------------------------------------------------------
        public CustomFault(ConditionInfo condition, ValidationError[] validationErrors = null)
        {
            mCode = condition.Condition;
            mLocation = condition.Location;
            mDetails = condition.Details;
            ValidationErrors = validationErrors;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The condition that ended the operation at the service.</summary>
        public ConditionInfo Condition => new ConditionInfo(mCode, mLocation, mDetails);
    }
}
