using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDatabase.Validators
{
    /// <summary>Checks tool values before they are stored.</summary>
    public static class WcfToolValidator
    {
        /// <summary>The highest colour ID tag code.</summary>
        private const int MAX_COLOR_TAG = 0xFFFF;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Whether the colour ID tag code is in range (1 to FFFF hex); if not, the error (OutOfRange,
        /// ColorTag, the code in hex) is given for the item.
        /// </summary>
        public static bool ValidateColorTagValueOnly(int colorTag, int itemId, out ValidationError error)
        {
            if (colorTag >= 1 && colorTag <= MAX_COLOR_TAG)
            {
                error = null;
                return true;
            }
            error = new ValidationError(itemId, ValidationErrorTypes.OutOfRange, FieldTypes.ColorTag, colorTag.ToString("X"),
                $"colour tag must be 1 to {MAX_COLOR_TAG:X}");
            return false;
        }
    }
}
