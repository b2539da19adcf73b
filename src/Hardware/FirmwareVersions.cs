/*
 * Holds the expected version and checksum for four firmware components, loaded once on
 * construction. Defaults from FirmwareConsts are assigned first, then an XML file located through
 * FileTypesLocator overrides any values it contains. FileReadSuccess records whether the whole
 * file was read. On any failure, including a missing file, every value is reset to the defaults,
 * so a partly read file never leaves mixed values. LogInfo formats the result for logging.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Common;
using ToolControlHardware;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware
{
    [Serializable]
    public class FirmwareVersions
    {
        #region PRIVATE CONSTS

        /// <summary>
        /// X4 prints four uppercase hex digits with leading zeros, for example 0x00FF as 00FF.
        /// </summary>
        private readonly string HEX_FORMAT_STRING = "X4";

        #endregion

        #region PROPERTIES & DATA MEMBERS

        public ushort CameraVersion { get; private set; }
        public ushort LockBoardVersion { get; private set; }
        public ushort BatteryControlVersion { get; private set; }
        public ushort LockBoardPiVersion { get; private set; }

        public ushort CameraChecksum { get; private set; }
        public ushort LockBoardChecksum { get; private set; }
        public ushort BatteryControlChecksum { get; private set; }
        public ushort LockBoardPiChecksum { get; private set; }

        /// <summary>
        /// True only when the file was opened and parsed without an exception; LogInfo reports it
        /// as FROM FILE versus default.
        /// </summary>
        public bool FileReadSuccess{ get; private set; }

        #endregion

        #region CONSTRUCTORS

        public FirmwareVersions()
        {
            ReadXml();    
        }

        #endregion
        #region PUBLIC METHODS

        public string LogInfo()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Expected firmware versions: "+(FileReadSuccess?"!FROM FILE!":"default"));
            sb.AppendLine("CameraVersion: " + CameraVersion.ToString(HEX_FORMAT_STRING) + " CameraChecksum: " + CameraChecksum.ToString(HEX_FORMAT_STRING));
            sb.AppendLine("LockBoardVersion: " + LockBoardVersion.ToString(HEX_FORMAT_STRING) + " LockBoardChecksum: " + LockBoardChecksum.ToString(HEX_FORMAT_STRING));
            sb.AppendLine("BatteryControlVersion: " + BatteryControlVersion.ToString(HEX_FORMAT_STRING) + " BatteryControlChecksum: " + BatteryControlChecksum.ToString(HEX_FORMAT_STRING));
            sb.AppendLine("LockBoardPiVersion: " + LockBoardPiVersion.ToString(HEX_FORMAT_STRING) + " LockBoardPiChecksum: " + LockBoardPiChecksum.ToString(HEX_FORMAT_STRING));
            return sb.ToString();
        }


        #endregion

        #region PRIVATE METHODS

        private void ReadXml()
        {
            try
            {
                // Defaults come first, so elements absent from the file keep their default values.
                AssignDefaultValues();
                var info =
                    new FileTypesLocator(new ToolControlSystem.Wcf.WcfFileTransferRequest() {Type = FileTypes.FirmwareVersionsFile});
                // DTD processing is prohibited and no resolver is set, so a file containing a DTD
                // throws and falls through to the defaults.
                using (var reader = new XmlTextReader(info.FullPath) {DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null})
                {
                    ReadXml(reader);
                }

                FileReadSuccess = true;
            }
            catch (FileNotFoundException e)
            {
                Log.Write("No " + e.FileName + " file found, using default values");
                AssignDefaultValues();
            }
            catch (System.Exception e)
            {
                Log.Write(Log.Type.ERROR, $"Failed reading from file, using defaults: {e}");
                // Values parsed before the failure are overwritten too. For example, a bad
                // LockBoardChecksum after a good CameraVersion also reverts CameraVersion.
                AssignDefaultValues();
            }
        }

        private void AssignDefaultValues()
        {
            CameraVersion = FirmwareConsts.CameraVersion;
            CameraChecksum = FirmwareConsts.CameraChecksum;
            LockBoardVersion = FirmwareConsts.LockBoardVersion;
            LockBoardChecksum = FirmwareConsts.LockBoardChecksum;
            BatteryControlVersion = FirmwareConsts.BatteryControlVersion;
            BatteryControlChecksum = FirmwareConsts.BatteryControlChecksum;
            LockBoardPiVersion = FirmwareConsts.LockBoardPiVersion;
            LockBoardPiChecksum = FirmwareConsts.LockBoardPiCheckSum;
        }

        /// <summary>
        /// Walks every node in document order and matches elements by name at any depth, so the
        /// root and any wrapping elements are simply stepped into.
        /// </summary>
        private void ReadXml(XmlTextReader reader)
        {
            var provider = new CultureInfo("en-US");
            reader.Read();
            while (!reader.EOF)
            {
                // Text, whitespace, end tags and declarations are skipped one node at a time.
                if (reader.NodeType != XmlNodeType.Element)
                {
                    reader.Read();
                    continue;
                }

                if (reader.Name == "CameraVersion")
                {
                    // ReadElementContentAsString consumes the element through its end tag, so
                    // these branches need no extra Read. A repeated element overwrites the earlier
                    // value.
                    CameraVersion = Parse(reader.ReadElementContentAsString(),provider);
                }
                else if (reader.Name == "LockBoardVersion")
                {
                    LockBoardVersion =Parse(reader.ReadElementContentAsString(),provider);
                }
                else if (reader.Name == "CameraChecksum")
                {
                    CameraChecksum = Parse(reader.ReadElementContentAsString(),provider);
                }
                else if (reader.Name == "LockBoardChecksum")
                {
                    LockBoardChecksum = Parse(reader.ReadElementContentAsString(),provider);
                }
                else if (reader.Name == "BatteryControlVersion")
                {
                    BatteryControlVersion = Parse(reader.ReadElementContentAsString(),provider);
                }
                else if (reader.Name == "BatteryControlChecksum")
                {
                    BatteryControlChecksum = Parse(reader.ReadElementContentAsString(),provider);
                }
                else if (reader.Name == "LockBoardPiVersion")
                {
                    LockBoardPiVersion = Parse(reader.ReadElementContentAsString(),provider);
                }
                else if (reader.Name == "LockBoardPiChecksum")
                {
                    LockBoardPiChecksum = Parse(reader.ReadElementContentAsString(),provider);
                }
                else
                {
                    // Unknown elements, including the root, are entered rather than skipped, so
                    // their child elements are still examined.
                    reader.Read();
                }
            }
        }

        private ushort Parse(string entry, CultureInfo provider)
        {
            // Accepts hex digits only, with surrounding whitespace allowed and no 0x prefix: 1A2F
            // gives 6703. A value above FFFF throws and sends the constructor to the defaults.
            return ushort.Parse(entry, NumberStyles.HexNumber, provider);
        }
        #endregion
    }
}
