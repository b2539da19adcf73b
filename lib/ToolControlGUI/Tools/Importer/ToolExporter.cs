using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlGUI.Tools.ParentChild;

namespace ToolControlGUI.Tools.Importer
{
    /// <summary>
    /// Writes tools to a CSV file (UTF-8, a header line, one line a tool, in the order given) that
    /// <see cref="ToolImporterSilent"/> reads back: the tool, the kit it is in, its part number,
    /// its own fields and, for a kit's child, the quantity, the place in the kit and how it belongs.
    /// </summary>
    public static class ToolExporter
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>Writes the tools to the file (replacing it).</summary>
        /// <param name="path">The file.</param>
        /// <param name="tools">The tools, kits before their children.</param>
        /// <param name="parentToolId">The kit of the tools that name no kit of their own; null for none.</param>
        public static void ExportToCsv(string path, List<AbstractToolDisplay> tools, int? parentToolId = null)
        {
            var text = new StringBuilder();
            text.AppendLine(ToolCsvColumns.Header);
            foreach (AbstractToolDisplay tool in tools ?? new List<AbstractToolDisplay>())
            {
                var child = tool as ChildDisplay;
                int? parentId = child?.ParentToolId ?? tool.ToolInfo.ParentToolID ?? parentToolId;
                decimal quantity = child?.Quantity ?? tool.ToolInfo.Quantity;
                var fields = new string[ToolCsvColumns.Count];
                fields[ToolCsvColumns.ToolId] = tool.ToolInfo.ID.ToString(CultureInfo.InvariantCulture);
                fields[ToolCsvColumns.ParentToolId] = parentId?.ToString(CultureInfo.InvariantCulture);
                fields[ToolCsvColumns.MasterToolId] = (tool.MasterTool?.Id ?? tool.ToolInfo.MasterToolID).ToString(CultureInfo.InvariantCulture);
                fields[ToolCsvColumns.PartNumber] = tool.MasterTool?.PartNumber;
                fields[ToolCsvColumns.Description] = tool.MasterTool?.Description;
                fields[ToolCsvColumns.IssueBehavior] = ((int)(tool.MasterTool?.IssueBehavior ?? default)).ToString(CultureInfo.InvariantCulture);
                fields[ToolCsvColumns.SerialNumber] = tool.ToolInfo.SerialNumber;
                fields[ToolCsvColumns.CustomerId] = tool.ToolInfo.CustomerID;
                fields[ToolCsvColumns.User01] = tool.ToolInfo.User01;
                fields[ToolCsvColumns.User02] = tool.ToolInfo.User02;
                fields[ToolCsvColumns.Quantity] = quantity.ToString(CultureInfo.InvariantCulture);
                fields[ToolCsvColumns.LocationGenericId] = child?.LocationGeneric?.Id.ToString(CultureInfo.InvariantCulture);
                fields[ToolCsvColumns.Condition] = child == null ? null : ((int)child.Condition).ToString(CultureInfo.InvariantCulture);
                text.AppendLine(string.Join(",", fields.Select(Quote)));
            }
            File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            Log.Write($"Exported {tools?.Count ?? 0} tools to {path}");
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The field as CSV: quoted (with doubled quotes) when it holds a comma, a quote or a line break.</summary>
        internal static string Quote(string field)
        {
            if (string.IsNullOrEmpty(field))
            {
                return string.Empty;
            }
            return field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Splits the CSV text into lines of fields (quoted fields may hold commas, quotes and line breaks).</summary>
        internal static List<List<string>> Parse(string text)
        {
            var lines = new List<List<string>>();
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"' && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else if (c == '"')
                    {
                        quoted = false;
                    }
                    else
                    {
                        field.Append(c);
                    }
                }
                else if (c == '"')
                {
                    quoted = true;
                }
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\n' || c == '\r')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    {
                        i++;
                    }
                    fields.Add(field.ToString());
                    field.Clear();
                    lines.Add(fields);
                    fields = new List<string>();
                }
                else
                {
                    field.Append(c);
                }
            }
            if (field.Length > 0 || fields.Count > 0)
            {
                fields.Add(field.ToString());
                lines.Add(fields);
            }
            return lines.Where(l => l.Count > 1 || (l.Count == 1 && l[0].Length > 0)).ToList();
        }
    }
}
