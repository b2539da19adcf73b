using System.Collections.Generic;

namespace ToolControlGUI.Shared
{
    /// <summary>The keys an on-screen keyboard offers.</summary>
    public enum TouchScreenKeyboardKeySets
    {
        /// <summary>Digits, letters and the characters of names, addresses and URLs (. _ - : / @).</summary>
        WithUnderscore,
        /// <summary>Digits only.</summary>
        NumbersOnly,
    }

    /// <summary>The key rows of the key sets.</summary>
    public static class TouchScreenKeyboardKeySetsExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The rows of keys, top first; each key is one character (letters in lower case).</summary>
        public static IReadOnlyList<string> GetKeyRows(this TouchScreenKeyboardKeySets keySet)
        {
            switch (keySet)
            {
                case TouchScreenKeyboardKeySets.NumbersOnly:
                    return new[] { "123", "456", "789", "0" };
                case TouchScreenKeyboardKeySets.WithUnderscore:
                default:
                    return new[] { "1234567890", "qwertyuiop", "asdfghjkl", "zxcvbnm", "._-:/@" };
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Whether the key set has letters (and so a shift key).</summary>
        public static bool HasLetters(this TouchScreenKeyboardKeySets keySet)
        {
            return keySet != TouchScreenKeyboardKeySets.NumbersOnly;
        }
    }
}
