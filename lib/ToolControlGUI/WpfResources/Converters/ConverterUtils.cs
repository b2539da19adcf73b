using System.Windows;
using System.Windows.Data;

namespace ToolControlGUI.WpfResources.Converters
{
    /// <summary>
    /// Checks the converters make on their input: a binding that has not resolved (yet) hands them
    /// the unset value or the disconnected-item marker, which they must not convert.
    /// </summary>
    public static class ConverterUtils
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the value comes from a binding that has not resolved (null is a value).</summary>
        public static bool ValueHasBadBinding(object value)
        {
            return value == DependencyProperty.UnsetValue
                || value == BindingOperations.DisconnectedSource
                || value == Binding.DoNothing;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the values are missing or any of them comes from a binding that has not resolved.</summary>
        public static bool ArrayHasBadBinding(object[] values)
        {
            if (values == null)
            {
                return true;
            }
            foreach (object value in values)
            {
                if (ValueHasBadBinding(value))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
