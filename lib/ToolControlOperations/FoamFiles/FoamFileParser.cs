using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlOperations.FoamFiles
{
    /// <summary>
    /// Reads and writes foam files: a drawer's foam layout, one item a pocket (or other cut) with
    /// its s-number, type, part number, description and silhouette.
    /// <para>
    /// A foam file is UTF-8 text, one record a line; fields are separated by spaces or tabs, blank
    /// lines and lines starting with '#' are ignored, keywords may be in any case. Lengths and
    /// places are whole foam points (<see cref="FoamConstants"/>), x to the right and y towards the
    /// front of the drawer, (0, 0) the back left corner of the foam:
    /// <code>
    /// FOAMFILE 1                      format version, the first record
    /// DRAWER 3                        the drawer the foam is for
    /// NAME Sockets, metric            the layout's name (the rest of the line; may be empty)
    /// SIZE 720 400                    the foam's width and height
    /// ITEM 7 Tool 12345-A 100 40 30 3 s-number, type, part number ('-' for none), and the
    ///                                 silhouette's upper-left x, y, width, height
    /// DESC 10 mm socket               the item's description (the rest of the line; optional)
    /// ROW 0 30                        one ROW a silhouette row, top down (height of them): the
    /// ROW 0 5 25 5                    row's strips as offset (from x) and length pairs, left to
    /// ROW 0 30                        right, not touching; a bare ROW is an empty row
    /// END                             the end of the item
    /// </code>
    /// The header records (DRAWER and SIZE required, NAME optional) come before the first ITEM.
    /// Types are the names of <see cref="FoamObjectTypes"/> except None; tool types need a part
    /// number; an item must lie on the foam, have a pixel, and a tool item an s-number (1 or more)
    /// no other tool item has.
    /// </para>
    /// <para>
    /// A file that cannot be opened, or whose header is wrong, throws a ToolControlException. An
    /// item that is wrong is kept, with a <see cref="FoamFileItem.Condition"/> saying why (and the
    /// line), and reading goes on after its END.
    /// </para>
    /// </summary>
    public static class FoamFileParser
    {
        private const int FORMAT_VERSION = 1;

        //---------------------------------------------------------------------------------------------
        public static ParsedFoamFile ParseFoamFile(string fileName)
        {
            if (!File.Exists(fileName))
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.FileNotFound, ConditionLocations.emFileNotFound, fileName));
            }
            return Parse(File.ReadAllLines(fileName, Encoding.UTF8), Path.GetFileName(fileName));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Writes the foam file's items as they are now (e.g. aligned) under the given drawer
        /// number, replacing any file there and making its folder if needed. Throws
        /// ArgumentException for an item that was not read (has a condition) or whose part number
        /// has spaces.
        /// </summary>
        public static void WriteToFile(string fileName, int drawerNumber, ParsedFoamFile foamFile)
        {
            var text = new StringBuilder();
            text.AppendLine($"FOAMFILE {FORMAT_VERSION}");
            text.AppendLine(Invariant($"DRAWER {drawerNumber}"));
            text.AppendLine($"NAME {OneLine(foamFile.HeaderInfo.Name)}".TrimEnd());
            text.AppendLine(Invariant($"SIZE {foamFile.HeaderInfo.Width} {foamFile.HeaderInfo.Height}"));
            foreach (FoamFileItem item in foamFile.FoamItems)
            {
                if (item.Condition != null || item.Silhouette == null)
                {
                    throw new ArgumentException($"cannot write an item that was not read: {item.LogInfo()}");
                }
                string partNumber = string.IsNullOrEmpty(item.PartNumber) ? "-" : item.PartNumber;
                if (partNumber.Any(char.IsWhiteSpace))
                {
                    throw new ArgumentException($"part number with spaces: {item.LogInfo()}");
                }

                SilData sil = item.Silhouette;
                text.AppendLine();
                text.AppendLine(Invariant($"ITEM {item.SNumber} {item.Type} {partNumber} {sil.Ulc.X} {sil.Ulc.Y} {sil.Width} {sil.Height}"));
                if (!string.IsNullOrWhiteSpace(item.Description))
                {
                    text.AppendLine($"DESC {OneLine(item.Description)}");
                }
                foreach (List<RunStrip> runCode in sil.RunCodes)
                {
                    text.AppendLine(("ROW " + string.Join(" ", runCode.Select(s => Invariant($"{s.Offset} {s.Length}")))).TrimEnd());
                }
                text.AppendLine("END");
            }

            string directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
            Directory.CreateDirectory(directory);
            File.WriteAllText(fileName, text.ToString(), new UTF8Encoding(false));
        }

        //---------------------------------------------------------------------------------------------
        private static ParsedFoamFile Parse(string[] lines, string fileLabel)
        {
            int? drawerNumber = null;
            string name = string.Empty;
            int? width = null;
            int? height = null;
            bool versionSeen = false;
            var items = new List<FoamFileItem>();

            int index = 0;
            while (index < lines.Length)
            {
                string[] fields = Fields(lines[index]);
                if (fields.Length == 0)
                {
                    index++;
                    continue;
                }

                string keyword = fields[0].ToUpperInvariant();
                if (!versionSeen)
                {
                    if (keyword != "FOAMFILE" || fields.Length != 2 || !TryInt(fields[1], out int version) || version != FORMAT_VERSION)
                    {
                        throw FileError(fileLabel, index, $"not a foam file of version {FORMAT_VERSION}");
                    }
                    versionSeen = true;
                    index++;
                    continue;
                }

                switch (keyword)
                {
                    case "DRAWER":
                        drawerNumber = HeaderInt(fields, fileLabel, index, items);
                        index++;
                        break;
                    case "NAME":
                        CheckHeaderPlace(fileLabel, index, items);
                        name = RestOfLine(lines[index]);
                        index++;
                        break;
                    case "SIZE":
                        CheckHeaderPlace(fileLabel, index, items);
                        if (fields.Length != 3 || !TryInt(fields[1], out int w) || !TryInt(fields[2], out int h) || w < 1 || h < 1)
                        {
                            throw FileError(fileLabel, index, "SIZE needs a width and a height of 1 or more");
                        }
                        width = w;
                        height = h;
                        index++;
                        break;
                    case "ITEM":
                        if (drawerNumber == null || width == null)
                        {
                            throw FileError(fileLabel, index, "DRAWER and SIZE must come before the first ITEM");
                        }
                        items.Add(ParseItem(lines, ref index, fileLabel, width.Value, height.Value));
                        break;
                    default:
                        throw FileError(fileLabel, index, $"unexpected '{fields[0]}'");
                }
            }

            if (!versionSeen || drawerNumber == null || width == null)
            {
                throw FileError(fileLabel, lines.Length - 1, "FOAMFILE, DRAWER or SIZE missing");
            }

            MarkDuplicateSNumbers(items, fileLabel);
            return new ParsedFoamFile(new FoamFileInfo(drawerNumber.Value, name, width.Value, height.Value), items);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Reads the item starting at lines[index] and moves index past its END. A wrong item comes
        /// back with a condition, index then moved past the END (or to the next ITEM, or the end of
        /// the file).
        /// </summary>
        private static FoamFileItem ParseItem(string[] lines, ref int index, string fileLabel, int foamWidth, int foamHeight)
        {
            int itemLine = index;
            string[] fields = Fields(lines[index]);
            index++;

            int sNumber = fields.Length > 1 && TryInt(fields[1], out int s) ? s : -1;
            FoamObjectTypes type = FoamObjectTypes.None;
            string partNumber = fields.Length > 3 && fields[3] != "-" ? fields[3] : null;
            string description = null;

            string problem = null;
            int x = 0, y = 0, width = 0, height = 0;
            if (fields.Length != 8 || sNumber < 0 || !TryInt(fields[4], out x) || !TryInt(fields[5], out y)
                || !TryInt(fields[6], out width) || !TryInt(fields[7], out height))
            {
                problem = "ITEM needs an s-number, type, part number, x, y, width and height";
            }
            else if (!Enum.TryParse(fields[2], true, out type) || type == FoamObjectTypes.None || !Enum.IsDefined(typeof(FoamObjectTypes), type))
            {
                problem = $"unknown type '{fields[2]}'";
            }
            else if (width < 1 || height < 1 || x < 0 || y < 0 || x + width > foamWidth || y + height > foamHeight)
            {
                problem = $"silhouette ({x},{y}) {width}x{height} is not on the foam ({foamWidth}x{foamHeight})";
            }

            var runCodes = new List<List<RunStrip>>();
            int problemLine = itemLine;
            bool ended = false;
            while (index < lines.Length && !ended)
            {
                string[] rowFields = Fields(lines[index]);
                if (rowFields.Length == 0)
                {
                    index++;
                    continue;
                }
                string keyword = rowFields[0].ToUpperInvariant();
                if (keyword == "ITEM")
                {
                    // A missing END: the next item begins here.
                    break;
                }
                if (problem == null)
                {
                    problemLine = index;
                    if (keyword == "DESC" && description == null && runCodes.Count == 0)
                    {
                        description = RestOfLine(lines[index]);
                    }
                    else if (keyword == "ROW")
                    {
                        problem = ParseRow(rowFields, runCodes);
                    }
                    else if (keyword != "END")
                    {
                        problem = $"unexpected '{rowFields[0]}' in the item";
                    }
                }
                ended = keyword == "END";
                index++;
            }

            SilData silhouette = null;
            if (problem == null)
            {
                if (!ended)
                {
                    problem = "END missing";
                }
                else if (partNumber == null && (type == FoamObjectTypes.Tool || type == FoamObjectTypes.ProfilePolygon))
                {
                    problem = "a tool pocket needs a part number";
                }
                else
                {
                    try
                    {
                        silhouette = new SilData(new System.Drawing.Point(x, y), width, height, runCodes);
                        if (silhouette.CountPixels() == 0)
                        {
                            problem = "the silhouette has no pixel";
                            problemLine = itemLine;
                        }
                    }
                    catch (ArgumentException ex)
                    {
                        // The message names the row; the line is the item's.
                        problem = ex.Message;
                        problemLine = itemLine;
                    }
                }
            }

            if (problem != null)
            {
                return new FoamFileItem(sNumber, type, partNumber, description, null, ItemCondition(fileLabel, problemLine, sNumber, problem));
            }
            return new FoamFileItem(sNumber, type, partNumber, description, silhouette);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Adds the strips of a ROW record as a run code; the problem, or null.</summary>
        private static string ParseRow(string[] fields, List<List<RunStrip>> runCodes)
        {
            if (fields.Length % 2 != 1)
            {
                return "ROW needs offset and length pairs";
            }
            var runCode = new List<RunStrip>();
            for (int i = 1; i < fields.Length; i += 2)
            {
                if (!TryInt(fields[i], out int offset) || !TryInt(fields[i + 1], out int length))
                {
                    return $"ROW has a value that is not a number: {fields[i]} {fields[i + 1]}";
                }
                runCode.Add(new RunStrip(offset, length));
            }
            runCodes.Add(runCode);
            return null;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>A tool item whose s-number (1 or more) an earlier tool item has gets a condition instead.</summary>
        private static void MarkDuplicateSNumbers(List<FoamFileItem> items, string fileLabel)
        {
            var seen = new HashSet<int>();
            for (int i = 0; i < items.Count; i++)
            {
                FoamFileItem item = items[i];
                if (item.Condition != null || !item.IsToolType())
                {
                    continue;
                }
                string problem = item.SNumber < 1 ? "a tool pocket needs an s-number of 1 or more"
                               : !seen.Add(item.SNumber) ? "another tool pocket has this s-number"
                               : null;
                if (problem != null)
                {
                    items[i] = new FoamFileItem(item.SNumber, item.Type, item.PartNumber, item.Description, null,
                        new ConditionInfo(ConditionCodes.FileParseError, ConditionLocations.emDrawerTraining, $"{fileLabel}: S{item.SNumber}: {problem}"));
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        private static int HeaderInt(string[] fields, string fileLabel, int index, List<FoamFileItem> items)
        {
            CheckHeaderPlace(fileLabel, index, items);
            if (fields.Length != 2 || !TryInt(fields[1], out int value) || value < 0)
            {
                throw FileError(fileLabel, index, $"{fields[0]} needs one number");
            }
            return value;
        }

        //---------------------------------------------------------------------------------------------
        private static void CheckHeaderPlace(string fileLabel, int index, List<FoamFileItem> items)
        {
            if (items.Count > 0)
            {
                throw FileError(fileLabel, index, "header record after an ITEM");
            }
        }

        //---------------------------------------------------------------------------------------------
        private static ToolControlException FileError(string fileLabel, int index, string problem)
        {
            return new ToolControlException(new ConditionInfo(ConditionCodes.FileParseError, ConditionLocations.emDrawerTraining, $"{fileLabel} line {index + 1}: {problem}"));
        }

        //---------------------------------------------------------------------------------------------
        private static ConditionInfo ItemCondition(string fileLabel, int index, int sNumber, string problem)
        {
            return new ConditionInfo(ConditionCodes.FileParseError, ConditionLocations.emDrawerTraining, $"{fileLabel} line {index + 1}: S{sNumber}: {problem}");
        }

        //---------------------------------------------------------------------------------------------
        private static string[] Fields(string line)
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed.StartsWith("#"))
            {
                return new string[0];
            }
            return trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>What follows the keyword, trimmed.</summary>
        private static string RestOfLine(string line)
        {
            string trimmed = line.Trim();
            int gap = trimmed.IndexOfAny(new[] { ' ', '\t' });
            return gap < 0 ? string.Empty : trimmed.Substring(gap).Trim();
        }

        //---------------------------------------------------------------------------------------------
        private static string OneLine(string text)
        {
            return (text ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        //---------------------------------------------------------------------------------------------
        private static bool TryInt(string text, out int value)
        {
            return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
        }

        //---------------------------------------------------------------------------------------------
        private static string Invariant(FormattableString text)
        {
            return text.ToString(CultureInfo.InvariantCulture);
        }
    }
}
