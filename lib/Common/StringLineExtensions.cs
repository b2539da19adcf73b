using System;
using System.Linq;

namespace Common
{
    /// <summary>Line-wise text helpers for log blocks.</summary>
    public static class StringLineExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The text with <paramref name="prefix"/> put before every line (for indenting a block in a
        /// log); line breaks become Environment.NewLine, and a final line break is kept.
        /// </summary>
        public static string PrependAllLines(this string text, string prefix)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }

            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            bool endsWithBreak = lines.Length > 1 && lines.Last().Length == 0;
            var prefixed = (endsWithBreak ? lines.Take(lines.Length - 1) : lines).Select(line => prefix + line);
            return string.Join(Environment.NewLine, prefixed) + (endsWithBreak ? Environment.NewLine : string.Empty);
        }
    }
}
