using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDatabase.Validators
{
    /// <summary>Checks the values of a pocket before they are stored.</summary>
    public static class WcfPocketValidator
    {
        /// <summary>The lowest and highest pocket tolerance: an offset around the standard 25 (see PocketStateDetection).</summary>
        private const int MIN_TOLERANCE = -10;
        private const int MAX_TOLERANCE = 10;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True when the tolerance is empty (the pocket uses the device's) or within -10..10;
        /// otherwise false, with the error.
        /// </summary>
        public static bool ValidateTolerance(int? tolerance, int pocketId, out ValidationError error)
        {
            if (tolerance == null || (tolerance >= MIN_TOLERANCE && tolerance <= MAX_TOLERANCE))
            {
                error = null;
                return true;
            }

            error = new ValidationError(pocketId, ValidationErrorTypes.OutOfRange, FieldTypes.Tolerance, tolerance.ToString(), $"{MIN_TOLERANCE}..{MAX_TOLERANCE}");
            return false;
        }
    }
}
