/*
 * Holds a pocket's trained image signature as a tree of camera regions, each with a list of color
 * signatures made of color entries, stored in JSON under short property names. SignatureSerializer
 * builds it from a string and attaches a fresh detection cache, which JsonIgnore keeps out of the
 * JSON. LogInfo walks the tree region by region and signature by signature into one text block.
 * PocketSignatureFull pairs a stored database record with its parsed signature.
 */
using System.Collections.Generic;
using System.Text;
using Newtonsoft;
using Newtonsoft.Json;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox
{
    [System.Serializable()]
    public class PocketSignature
    {
        [JsonProperty("R")]
        public List<RegionSignature> Regions { get; set; }

        [JsonIgnore]
        public PocketDetectionCache Cache { get; set; }

        /// <summary>
        /// Reads the count from the first region only, so Regions needs at least one entry; the
        /// other regions are not consulted.
        /// </summary>
        public int GetNumStoredPresentSignatures()
        {
            return Regions[0].StoredPresentSignatureCount();
        }

        public string LogInfo()
        {
            StringBuilder sb = new StringBuilder();
            foreach (RegionSignature r in Regions)
            {
                sb.AppendLine(r.LogInfo());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Compares camera region IDs pairwise by position, so the same IDs in another order do not
        /// match. A null or empty region list, or a differing count, returns false.
        /// </summary>
        public bool CameraIdsMatch(PocketSignature other)
        {
            if (Regions == null || other.Regions == null || Regions.Count == 0 || Regions.Count != other.Regions.Count)
                return false;

            for (int i = 0; i < Regions.Count; ++i)
            {
                if (Regions[i].CameraRegionID != other.Regions[i].CameraRegionID)
                    return false;
            }

            return true;
        }
    }

    [System.Serializable()]
    public class RegionSignature
    {
        [JsonProperty("I")]
        public int CameraRegionID {get;set;}

        [JsonProperty("CN")]
        public int CameraNumber { get; set; }

        [JsonProperty("N")]
        public int NumPixels { get; set; }

        [JsonProperty("S")]
        public List<ColorSignature> StoredSignatures { get; set; }

        /// <summary>
        /// Counts every stored signature except the one at index 0, which
        /// ToolDetectDataDisplay.GetSignatureData reports for an absent tool; for example, 4 stored
        /// signatures give 3.
        /// </summary>
        public int StoredPresentSignatureCount()
        {
            return StoredSignatures.Count - 1;
        }

        public string LogInfo()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append($"{nameof(CameraRegionID)}: {CameraRegionID}; ");
            sb.Append($"{nameof(CameraNumber)}: {CameraNumber}; ");
            sb.Append($"{nameof(NumPixels)}: {NumPixels}; ");
            sb.AppendLine();
            foreach (ColorSignature cs in StoredSignatures)
            {
                sb.AppendLine(cs.LogInfo());
            }
            return sb.ToString();
        }
    }

    [System.Serializable()]
    public class ColorSignature
    {
        [JsonProperty("C")]
        public List<ColorData> Colors {get;set;}

        public string LogInfo()
        {
            StringBuilder sb = new StringBuilder();
            foreach (ColorData c in Colors)
            {
                sb.Append(c.LogInfo());
            }
            return sb.ToString();
        }
    }

    public class PocketSignatureFull
    {
        public WcfPocketSignature DataSignature { get; }
        public PocketSignature Signature { get; }
        public bool IsPallet { get; }
        /// <summary>
        /// Parses the record's Signature string during construction, so malformed JSON fails here.
        /// The attached cache is keyed by the record's PocketID.
        /// </summary>
        public PocketSignatureFull(WcfPocketSignature dbPocketSignature, bool isPallet)
        {
            DataSignature = dbPocketSignature;
            Signature = SignatureSerializer.DeserializeFromString(DataSignature.Signature, dbPocketSignature.PocketID);
            IsPallet = isPallet;
        }
    }
}
