using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;

namespace ToolControlGUI.Printer
{
    /// <summary>
    /// The content of a receipt, line by line: text lines and barcode lines (Code 39, with the
    /// value printed under the bars). <see cref="Print"/> prints it on a receipt printer, the
    /// lines one under the other on one continuous page.
    /// </summary>
    public class ReceiptBuilder
    {
        private const float TEXT_POINTS = 9f;
        private const float BARCODE_HEIGHT_HUNDREDTHS = 40f;
        private const float NARROW_BAR_HUNDREDTHS = 1f;
        private const float WIDE_BAR_HUNDREDTHS = 2.5f;

        /// <summary>Code 39's characters and their patterns (9 elements, bar first; 1 = wide).</summary>
        private static readonly Dictionary<char, string> Code39 = new Dictionary<char, string>
        {
            { '0', "000110100" }, { '1', "100100001" }, { '2', "001100001" }, { '3', "101100000" }, { '4', "000110001" },
            { '5', "100110000" }, { '6', "001110000" }, { '7', "000100101" }, { '8', "100100100" }, { '9', "001100100" },
            { 'A', "100001001" }, { 'B', "001001001" }, { 'C', "101001000" }, { 'D', "000011001" }, { 'E', "100011000" },
            { 'F', "001011000" }, { 'G', "000001101" }, { 'H', "100001100" }, { 'I', "001001100" }, { 'J', "000011100" },
            { 'K', "100000011" }, { 'L', "001000011" }, { 'M', "101000010" }, { 'N', "000010011" }, { 'O', "100010010" },
            { 'P', "001010010" }, { 'Q', "000000111" }, { 'R', "100000110" }, { 'S', "001000110" }, { 'T', "000010110" },
            { 'U', "110000001" }, { 'V', "011000001" }, { 'W', "111000000" }, { 'X', "010010001" }, { 'Y', "110010000" },
            { 'Z', "011010000" }, { '-', "010000101" }, { '.', "110000100" }, { ' ', "011000100" }, { '$', "010101000" },
            { '/', "010100010" }, { '+', "010001010" }, { '%', "000101010" }, { '*', "010010100" }
        };

        private readonly List<(bool IsBarcode, string Text)> mLines = new List<(bool, string)>();

        //---------------------------------------------------------------------------------------------
        /// <summary>The receipt's lines in order; barcode lines hold their value.</summary>
        public IReadOnlyList<(bool IsBarcode, string Text)> Lines => mLines;

        //---------------------------------------------------------------------------------------------
        public void AddLine(string text)
        {
            mLines.Add((false, text ?? string.Empty));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds a barcode of the value (letters are printed upper-case); throws for a character Code 39 cannot hold.</summary>
        public void AddBarCodeLine(string value)
        {
            string text = (value ?? string.Empty).ToUpperInvariant();
            char bad = text.FirstOrDefault(c => c == '*' || !Code39.ContainsKey(c));
            if (bad != default(char))
            {
                throw new ArgumentException($"'{bad}' cannot be printed as a Code 39 barcode", nameof(value));
            }
            mLines.Add((true, text));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The bars of a Code 39 barcode of the value, framed by the start/stop character: each
        /// element's width in narrow units (1 or 2.5), bars and spaces alternating, starting with a
        /// bar, a narrow gap between characters.
        /// </summary>
        public static List<float> Code39Elements(string value)
        {
            var elements = new List<float>();
            string framed = "*" + value + "*";
            for (int c = 0; c < framed.Length; c++)
            {
                foreach (char element in Code39[framed[c]])
                {
                    elements.Add(element == '1' ? WIDE_BAR_HUNDREDTHS : NARROW_BAR_HUNDREDTHS);
                }
                if (c < framed.Length - 1)
                {
                    elements.Add(NARROW_BAR_HUNDREDTHS);
                }
            }
            return elements;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Prints the receipt on the named printer (on the calling thread).</summary>
        public void Print(string printerName, string documentName)
        {
            using (var document = new PrintDocument())
            using (var font = new Font(FontFamily.GenericMonospace, TEXT_POINTS))
            {
                document.PrinterSettings.PrinterName = printerName;
                document.DocumentName = documentName;
                document.PrintController = new StandardPrintController();
                document.PrintPage += (sender, e) =>
                {
                    float y = e.MarginBounds.Top;
                    float left = e.MarginBounds.Left;
                    float lineHeight = font.GetHeight(e.Graphics);
                    foreach ((bool isBarcode, string text) in mLines)
                    {
                        if (isBarcode)
                        {
                            float x = left;
                            bool bar = true;
                            foreach (float width in Code39Elements(text))
                            {
                                if (bar)
                                {
                                    e.Graphics.FillRectangle(Brushes.Black, x, y, width, BARCODE_HEIGHT_HUNDREDTHS);
                                }
                                x += width;
                                bar = !bar;
                            }
                            y += BARCODE_HEIGHT_HUNDREDTHS;
                        }
                        e.Graphics.DrawString(text, font, Brushes.Black, left, y);
                        y += lineHeight;
                    }
                    e.HasMorePages = false;
                };
                document.Print();
            }
        }
    }
}
