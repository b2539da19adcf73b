using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDevice.Hardware.RfidReaders;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Locker
{
	/// <summary>
	/// Compares one RFID scan of the locker with the tools the database knows: a tagged tool whose
	/// tag was read is in the locker, one whose tag was not read is out. A tool found in the
	/// locker that is issued is returned; a tool missing from the locker that is not issued is
	/// issued (to the employee of the session).
	/// </summary>
	public static class ToolProcessor
	{
		/// <summary>A tool whose state the scan changes.</summary>
		public class ProcessedTool
		{
			public int ID { get; }
			/// <summary>The tag that decided the tool's state (the one read, or its first tag when none was read).</summary>
			public string Tag { get; }
			/// <summary>The employee holding the tool before the scan, or null.</summary>
			public int? IssuedEmployeeId { get; }

			public ProcessedTool(int id, string tag, int? issuedEmployeeId)
			{
				ID = id;
				Tag = tag;
				IssuedEmployeeId = issuedEmployeeId;
			}
		}

		//-----------------------------------------------------------------------------------------
		/// <summary>
		/// What one scan changes: the tools to issue and to return, and the tags read that belong
		/// to no tool.
		/// </summary>
		public class ToolProcessorResults
		{
			public List<ProcessedTool> ToolsToIssue { get; } = new List<ProcessedTool>();
			public List<ProcessedTool> ToolsToReturn { get; } = new List<ProcessedTool>();
			public List<string> UnknownTags { get; } = new List<string>();
			/// <summary>How many known tools were read in the locker.</summary>
			public int ToolsPresentCount { get; internal set; }

			//-------------------------------------------------------------------------------------
			/// <summary>
			/// The tool changes of the scan: one issue for each tool to issue (to the employee the
			/// change is made by) and one return for each tool to return, at the device's location.
			/// </summary>
			public List<WcfToolChangeUpdate> GetUpdateList(EventLogInfo eventInfo, DbConnectionStringBuilder connectionString)
			{
				var issueIds = ToolsToIssue.Select(t => t.ID).ToList();
				var returnIds = ToolsToReturn.Select(t => t.ID).ToList();
				var tools = new ToolDisplayGetter().FilterByPrimaryKeys(connectionString, issueIds.Concat(returnIds));
				var updates = new List<WcfToolChangeUpdate>();
				var now = DateTime.UtcNow;
				foreach (var tool in tools)
				{
					if (issueIds.Contains(tool.Id))
						tool.IssueOne(null, eventInfo);
					if (returnIds.Contains(tool.Id))
						tool.Return();
					if (tool.IsChanged)
						updates.Add(tool.WcfUpdate(now, null));
				}
				return updates;
			}

			//-------------------------------------------------------------------------------------
			public string LogInfo()
			{
				var bld = new StringBuilder();
				bld.AppendLine($"Tool scan: {ToolsPresentCount} tools present, {ToolsToIssue.Count} to issue, {ToolsToReturn.Count} to return, {UnknownTags.Count} unknown tags");
				foreach (var t in ToolsToIssue)
					bld.AppendLine($"  Issue  tool {t.ID} (tag {t.Tag})");
				foreach (var t in ToolsToReturn)
					bld.AppendLine($"  Return tool {t.ID} (tag {t.Tag}, issued to {t.IssuedEmployeeId?.ToString() ?? "?"})");
				foreach (var tag in UnknownTags)
					bld.AppendLine($"  Unknown tag {tag}");
				return bld.ToString();
			}
		}

		//-----------------------------------------------------------------------------------------
		/// <summary>
		/// Sorts the tagged tools by the scan. Tags are compared without case; a tag read several
		/// times (or on several antennas) counts once, and a tool with several tags is in the
		/// locker when any of them was read.
		/// </summary>
		public static ToolProcessorResults ProcessTools(RfidReadSet tagsRead, List<ToolTagStateData> tagStateData)
		{
			var results = new ToolProcessorResults();
			var readTags = new HashSet<string>((tagsRead?.ReadTagInfoList ?? new List<RfidTagReadInfo>())
				.Where(t => !string.IsNullOrWhiteSpace(t.EpcTag))
				.Select(t => t.EpcTag.Trim()), StringComparer.OrdinalIgnoreCase);
			var knownTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			foreach (var tool in (tagStateData ?? new List<ToolTagStateData>()).Where(t => !string.IsNullOrWhiteSpace(t.Tag)).GroupBy(t => t.ToolId))
			{
				foreach (var t in tool)
					knownTags.Add(t.Tag.Trim());

				var readTag = tool.FirstOrDefault(t => readTags.Contains(t.Tag.Trim()));
				var first = tool.First();
				if (readTag != null)
				{
					results.ToolsPresentCount++;
					if (first.IsIssued)
						results.ToolsToReturn.Add(new ProcessedTool(tool.Key, readTag.Tag, first.IssuedEmployeeId));
				}
				else if (!first.IsIssued)
				{
					results.ToolsToIssue.Add(new ProcessedTool(tool.Key, first.Tag, null));
				}
			}

			results.UnknownTags.AddRange(readTags.Where(t => !knownTags.Contains(t)).OrderBy(t => t));
			return results;
		}
	}
}
