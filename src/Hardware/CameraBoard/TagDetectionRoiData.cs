/*
 * Parses a camera tag-detection payload. The payload is a 2-byte drawer number followed by fixed
 * 44-byte records, one per region, each holding a region id and five code/count tag candidates.
 * Candidates whose count is not positive are dropped, and any parse error is logged and rethrown.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ToolControlDevice.Hardware.CameraBoard
{
    public class TagDetectionRoiData
    {
        /// <summary>
        /// 4 bytes of region id plus 5 candidates of 4 + 4 bytes each gives 44.
        /// </summary>
        private const int BYTES_PER_TAG_REGION = 44;
        public const int NUM_TAGS_REPORTED_PER_REGION = 5;

        public int Drawer;
        public List<TagRegionData> TagData;

        public TagDetectionRoiData(byte[] payload)
        {
            try
            {
                // The 2-byte drawer header is excluded. A 90-byte payload gives (90 - 2) / 44 = 2
                // regions, and leftover bytes short of a full record are ignored.
                var nRois = (payload.Length - 2) / BYTES_PER_TAG_REGION;
                int index = 0;

                // Little-endian 16-bit drawer number.
                Drawer = payload[index++];
                Drawer += payload[index++] << 8;

                TagData = new List<TagRegionData>(nRois);

                for (int i = 0; i < nRois; i++)
                {
                    var tagGegionData = new TagRegionData();

                    // Region ids, codes and counts are each little-endian 32-bit values assembled
                    // byte by byte.
                    tagGegionData.CameraRegionId = payload[index++];
                    tagGegionData.CameraRegionId |= payload[index++] << 8;
                    tagGegionData.CameraRegionId |= payload[index++] << 16;
                    tagGegionData.CameraRegionId |= payload[index++] << 24;

                    for (int j = 0; j < NUM_TAGS_REPORTED_PER_REGION; j++)
                    {
                        var tagCandidate = new TagCandidate();

                        tagCandidate.Code = payload[index++];
                        tagCandidate.Code |= payload[index++] << 8;
                        tagCandidate.Code |= payload[index++] << 16;
                        tagCandidate.Code |= payload[index++] << 24;

                        tagCandidate.Count = payload[index++];
                        tagCandidate.Count |= payload[index++] << 8;
                        tagCandidate.Count |= payload[index++] << 16;
                        tagCandidate.Count |= payload[index++] << 24;

                        // Only positive counts are kept, so a zero count, or a count whose top
                        // byte has the high bit set and therefore reads as negative, is dropped.
                        if (tagCandidate.Count > 0)
                        {
                            tagGegionData.TagCandidates.Add(tagCandidate);
                        }
                    }

                    TagData.Add(tagGegionData);
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
                throw;
            }
        }
    }

    public class TagRegionData
    {
        public int CameraRegionId;
        public List<TagCandidate> TagCandidates;

        public TagRegionData()
        {
            // The capacity matches the largest number of candidates one region can report.
            TagCandidates = new List<TagCandidate>(TagDetectionRoiData.NUM_TAGS_REPORTED_PER_REGION);
        }

        public string LogInfoHex()
        {
            // Gives codes in hex with their counts; code 0x1F with count 3 appears as "1F/3".
            return string.Join("; ", TagCandidates.Where(tc => tc.Count > 0).Select(tc => $"{tc.Code:X}/{tc.Count}"));
        }
    }

    public class TagCandidate
    {
        public int Code;
        public int Count;

        public TagCandidate()
        {
        }
    }

}
