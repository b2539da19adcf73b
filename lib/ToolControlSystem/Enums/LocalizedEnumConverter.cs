using System;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text;
using ToolControlSystem.LocalizedEnums;

namespace ToolControlSystem.Enums
{
    /// <summary>
    /// The type converter of the enums whose values are shown to users
    /// (<c>[TypeConverter(typeof(LocalizedEnumConverter))]</c>): a value reads as its text in
    /// <see cref="EnumStrings"/> (the property named <c>EnumType_Value</c>), or, when there is none,
    /// as its name with the words spaced ("Standard8Drawer" reads "Standard 8 Drawer"). A text
    /// converts back to the value it stands for.
    /// </summary>
    public class LocalizedEnumConverter : EnumConverter
    {
        private readonly Type mEnumType;

        //---------------------------------------------------------------------------------------------
        public LocalizedEnumConverter(Type type)
            : base(type)
        {
            mEnumType = type;
        }

        //---------------------------------------------------------------------------------------------
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && value.GetType() == mEnumType)
            {
                return GetText(mEnumType, value);
            }
            return base.ConvertTo(context, culture, value, destinationType);
        }

        //---------------------------------------------------------------------------------------------
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string text)
            {
                foreach (object member in Enum.GetValues(mEnumType))
                {
                    if (string.Equals(GetText(mEnumType, member), text, StringComparison.CurrentCultureIgnoreCase))
                    {
                        return member;
                    }
                }
            }
            return base.ConvertFrom(context, culture, value);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The text users see for an enum value.</summary>
        public static string GetText(Type enumType, object value)
        {
            // Values with several names (aliases) read as the first name that has a text.
            string firstName = null;
            foreach (string name in Enum.GetNames(enumType))
            {
                if (!Equals(Enum.Parse(enumType, name), value))
                {
                    continue;
                }
                firstName = firstName ?? name;
                PropertyInfo text = typeof(EnumStrings).GetProperty($"{enumType.Name}_{name}", BindingFlags.Public | BindingFlags.Static);
                if (text != null && text.PropertyType == typeof(string))
                {
                    return (string)text.GetValue(null);
                }
            }
            return SpaceWords(Enum.GetName(enumType, value) ?? firstName ?? value.ToString());
        }

        //---------------------------------------------------------------------------------------------
        private static string SpaceWords(string name)
        {
            var spaced = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '_')
                {
                    spaced.Append(' ');
                    continue;
                }
                if (i > 0 && spaced.Length > 0 && spaced[spaced.Length - 1] != ' ')
                {
                    char previous = name[i - 1];
                    bool wordStart = (char.IsUpper(c) && (char.IsLower(previous) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(previous))))
                        || (char.IsDigit(c) && !char.IsDigit(previous))
                        || (!char.IsDigit(c) && char.IsDigit(previous));
                    if (wordStart)
                    {
                        spaced.Append(' ');
                    }
                }
                spaced.Append(c);
            }
            return spaced.ToString();
        }
    }
}
