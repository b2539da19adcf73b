/*
 * Holds a batch of RFID tag reads and renders it as fixed-width text for logs and small displays.
 * Reads come either from reader output already wrapped as RfidTagReadInfo or from plain test tag
 * strings. The three Log methods format the same list as a full table, a compact two-column view,
 * or a table with rows grouped under each EPC. RfidTagReadInfo is the per-read record the set
 * holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ThingMagic;

namespace ToolControlDevice.Hardware.RfidReaders
{
    public class RfidReadSet
    {
        /// <summary>
        /// The list is public and mutable, and the Log methods read it at call time, so any later
        /// change shows in the next output.
        /// </summary>
        public List<RfidTagReadInfo> ReadTagInfoList;

        private const int EPC_COL_SIZE = 24;
        private const int ANT_COL_SIZE = 7;
        private const int RD_CNT_COL_SIZE = 10;
        private const int RSSI_COL_SIZE = 6;
        
        /// <summary>
        /// This width fits the compact column exactly: a 1-wide antenna, two " /" separators and
        /// two 3-wide fields make 11 characters.
        /// </summary>
        private const int COMBINED_THREE_COL_SIZE = 11;

        public RfidReadSet(IEnumerable<RfidTagReadInfo> tagInfo)
        {
            // ToList copies the sequence, so later changes to the source do not reach the set.
            ReadTagInfoList = tagInfo.ToList();
        }

        public RfidReadSet(IEnumerable<String> testTags)
        {
            ReadTagInfoList = new List<RfidTagReadInfo>();
            foreach (var testTag in testTags)
            {
                ReadTagInfoList.Add(new RfidTagReadInfo(testTag));
            }
        }

        public string LogInfo()
        {
            StringBuilder logMessage = new StringBuilder();
            // Positive alignment right-aligns and pads but never truncates, so a longer EPC pushes
            // the tab-separated columns out of line.
            logMessage.Append($"{"EpcTag",EPC_COL_SIZE}\t");
            logMessage.Append($"{"Antenna",ANT_COL_SIZE}\t");
            logMessage.Append($"{"ReadCount",RD_CNT_COL_SIZE}\t");
            logMessage.Append($"{"Rssi",RSSI_COL_SIZE}\n");
            foreach (var tagInfo in ReadTagInfoList)
            {
                logMessage.Append($"{tagInfo.EpcTag,EPC_COL_SIZE}\t");
                logMessage.Append($"{tagInfo.Antenna,ANT_COL_SIZE}\t");
                logMessage.Append($"{tagInfo.ReadCount,RD_CNT_COL_SIZE}\t");
                logMessage.Append($"{tagInfo.Rssi,RSSI_COL_SIZE}\n");
            }
            return logMessage.ToString();
        }

        public string LogInfoShortDisplay()
        {
            StringBuilder logMessage = new StringBuilder();
            logMessage.Append($"{"EpcTag",EPC_COL_SIZE} ");
            logMessage.Append($"{"An/ # /Rssi",COMBINED_THREE_COL_SIZE}\n");
            foreach (var tagInfo in ReadTagInfoList)
            {
                logMessage.Append($"{tagInfo.EpcTag,EPC_COL_SIZE} ");
                // Antenna 1, count 5 and RSSI -60 format as "1 /  5 /-60", exactly the 11
                // characters of the header column.
                logMessage.Append($"{$"{tagInfo.Antenna,ANT_COL_SIZE-6} /{tagInfo.ReadCount,3} /{tagInfo.Rssi,3}",COMBINED_THREE_COL_SIZE}\n");
            }
            return logMessage.ToString();
        }

        public string LogInfoCombineTags()
        {
            StringBuilder logMessage = new StringBuilder();
            logMessage.Append($"{"EpcTag",EPC_COL_SIZE}\t");
            logMessage.Append($"{"Antenna",ANT_COL_SIZE}\t");
            logMessage.Append($"{"ReadCount",RD_CNT_COL_SIZE}\t");
            logMessage.Append($"{"Rssi",RSSI_COL_SIZE}\n");
            // GroupBy keeps each EPC's first-appearance order and the original order within a
            // group, so a tag's rows sit together even if its reads were interleaved with others.
            foreach (var grouped in ReadTagInfoList.GroupBy(t => t.EpcTag))
            {
                var firstTag = true;
                foreach (var tagInfo in grouped)
                {
                    if (firstTag)
                    {
                        logMessage.Append($"{tagInfo.EpcTag,EPC_COL_SIZE}\t");
                        firstTag = false;
                    }
                    else
                    {
                        // Later rows of the same tag pad the EPC column with blanks so the other
                        // columns stay aligned.
                        logMessage.Append($"{string.Empty,EPC_COL_SIZE}\t");
                    }
                    logMessage.Append($"{tagInfo.Antenna,ANT_COL_SIZE}\t");
                    logMessage.Append($"{tagInfo.ReadCount,RD_CNT_COL_SIZE}\t");
                    logMessage.Append($"{tagInfo.Rssi,RSSI_COL_SIZE}\n");
                }                    
            }
            return logMessage.ToString();
        }
        
    }

    public class RfidTagReadInfo
    {
        public string EpcTag;

        public int ReadCount;

        public int Rssi;

        public int Antenna;

        public RfidTagReadInfo(string epcTag, int readCount, int rssi, int antenna)
        {
            EpcTag = epcTag;
            ReadCount = readCount;
            Rssi = rssi;
            Antenna = antenna;
        }

        public RfidTagReadInfo(TagReadData readerOutput)
        {
            EpcTag = readerOutput.EpcString;
            ReadCount = readerOutput.ReadCount;
            Rssi = readerOutput.Rssi;
            Antenna = readerOutput.Antenna;
        }

        public RfidTagReadInfo(string testTag)
        {
            EpcTag = testTag;
            ReadCount = 1;
            // Test reads get a fixed count, RSSI and antenna rather than reader values.
            Rssi = 42;
            Antenna = 1;
        }
    }
}
