using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MigrationLegacy.LegacyClasses
{
    /// <summary>
    /// Reads the export folder of the older toolbox/locker software into a <see cref="LegacyData"/>.
    /// <para>
    /// The folder holds one file per kind of record. sn.bin is required; every other file is
    /// optional and, when absent, gives an empty list (or null box parameters):
    /// </para>
    /// <list type="table">
    /// <item><term>sn.bin</term><description>the serial number as ASCII text; trailing NULs, spaces and line ends are ignored.</description></item>
    /// <item><term>params.bin</term><description>one <see cref="BoxParameters"/>: LockDelayCount, UnlockDelayCount, RfidReadTimeMilliSecs (nullable ints).</description></item>
    /// <item><term>tools.bin</term><description><see cref="Tool"/> records: PocketID (nullable int), PartNumber, ToolName, UserDefined01, UserDefined02 (strings), ColorTag (nullable int), Tag (string).</description></item>
    /// <item><term>pockets.bin</term><description><see cref="Pocket"/> records: PocketID (int), Drawer (int), Tolerance (nullable int).</description></item>
    /// <item><term>regions.bin</term><description><see cref="ToolRegion"/> records: CameraID (int), Camera, PixelCount, PocketID (nullable ints).</description></item>
    /// <item><term>colors.bin</term><description><see cref="Color"/> records: ToolRegionId (int), Type (int), Hue, Saturation, Intensity, Amount (nullable ints).</description></item>
    /// <item><term>drawers.bin</term><description><see cref="DrawerTrainedData"/> records: DrawerID (int), CamerasTrained, AbsentSigTrained, PresentSigTrained (bools).</description></item>
    /// </list>
    /// <para>
    /// Every file but sn.bin and params.bin starts with the record count (int), then the records,
    /// each its fields in the order listed. All numbers are little-endian. An int is 4 bytes; a bool
    /// one byte (0 false, 1 true); a nullable int one byte (0 null, 1 a value follows) then the int
    /// when present; a string one byte (0 null, 1 a value follows) then, when present, its UTF-8
    /// length as a 7-bit encoded int and its UTF-8 bytes (the layout of .NET's BinaryWriter).
    /// A file that ends early, has bytes left over or a negative count throws InvalidDataException.
    /// </para>
    /// </summary>
    public static class Serializer
    {
        private const string SERIAL_NUMBER_FILE = "sn.bin";
        private const string BOX_PARAMETERS_FILE = "params.bin";
        private const string TOOLS_FILE = "tools.bin";
        private const string POCKETS_FILE = "pockets.bin";
        private const string REGIONS_FILE = "regions.bin";
        private const string COLORS_FILE = "colors.bin";
        private const string DRAWERS_FILE = "drawers.bin";

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Reads every legacy file of the folder. Throws FileNotFoundException when sn.bin is missing,
        /// InvalidDataException when it is empty or a file is malformed.
        /// </summary>
        public static LegacyData ReadFromFiles(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentException("No legacy data folder given", nameof(directory));
            }

            var data = new LegacyData
            {
                SerialNumber = ReadSerialNumber(Path.Combine(directory, SERIAL_NUMBER_FILE))
            };

            string parametersPath = Path.Combine(directory, BOX_PARAMETERS_FILE);
            if (File.Exists(parametersPath))
            {
                data.BoxParameters = ReadFile(parametersPath, reader => new BoxParameters
                {
                    LockDelayCount = ReadNullableInt(reader),
                    UnlockDelayCount = ReadNullableInt(reader),
                    RfidReadTimeMilliSecs = ReadNullableInt(reader)
                });
            }

            data.ToolList = ReadRecords(directory, TOOLS_FILE, reader => new Tool
            {
                PocketID = ReadNullableInt(reader),
                PartNumber = ReadString(reader),
                ToolName = ReadString(reader),
                UserDefined01 = ReadString(reader),
                UserDefined02 = ReadString(reader),
                ColorTag = ReadNullableInt(reader),
                Tag = ReadString(reader)
            });

            data.PocketList = ReadRecords(directory, POCKETS_FILE, reader => new Pocket
            {
                PocketID = reader.ReadInt32(),
                Drawer = reader.ReadInt32(),
                Tolerance = ReadNullableInt(reader)
            });

            data.RegionList = ReadRecords(directory, REGIONS_FILE, reader => new ToolRegion
            {
                CameraID = reader.ReadInt32(),
                Camera = ReadNullableInt(reader),
                PixelCount = ReadNullableInt(reader),
                PocketID = ReadNullableInt(reader)
            });

            data.ColorList = ReadRecords(directory, COLORS_FILE, reader => new Color
            {
                ToolRegionId = reader.ReadInt32(),
                Type = reader.ReadInt32(),
                Hue = ReadNullableInt(reader),
                Saturation = ReadNullableInt(reader),
                Intensity = ReadNullableInt(reader),
                Amount = ReadNullableInt(reader)
            });

            data.DrawerTrainedDataList = ReadRecords(directory, DRAWERS_FILE, reader => new DrawerTrainedData
            {
                DrawerID = reader.ReadInt32(),
                CamerasTrained = ReadBool(reader),
                AbsentSigTrained = ReadBool(reader),
                PresentSigTrained = ReadBool(reader)
            });

            return data;
        }

        //---------------------------------------------------------------------------------------------
        private static string ReadSerialNumber(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Legacy serial number file not found", path);
            }

            string serialNumber = Encoding.ASCII.GetString(File.ReadAllBytes(path)).TrimEnd('\0', ' ', '\r', '\n', '\t').Trim();
            if (serialNumber.Length == 0)
            {
                throw new InvalidDataException($"{path} holds no serial number");
            }

            return serialNumber;
        }

        //---------------------------------------------------------------------------------------------
        private static List<T> ReadRecords<T>(string directory, string fileName, Func<BinaryReader, T> readRecord)
        {
            string path = Path.Combine(directory, fileName);
            if (!File.Exists(path))
            {
                return new List<T>();
            }

            return ReadFile(path, reader =>
            {
                int count = reader.ReadInt32();
                if (count < 0)
                {
                    throw new InvalidDataException($"negative record count {count}");
                }

                var records = new List<T>();
                for (int i = 0; i < count; i++)
                {
                    records.Add(readRecord(reader));
                }

                return records;
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads the whole file with the given reader; the file must be used up exactly.</summary>
        private static T ReadFile<T>(string path, Func<BinaryReader, T> read)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                T result;
                try
                {
                    result = read(reader);
                }
                catch (EndOfStreamException e)
                {
                    throw new InvalidDataException($"{path} ends early", e);
                }
                catch (InvalidDataException e)
                {
                    throw new InvalidDataException($"{path}: {e.Message}", e);
                }

                if (stream.Position != stream.Length)
                {
                    throw new InvalidDataException($"{path} has {stream.Length - stream.Position} bytes after its records");
                }

                return result;
            }
        }

        //---------------------------------------------------------------------------------------------
        private static bool ReadBool(BinaryReader reader)
        {
            byte value = reader.ReadByte();
            if (value > 1)
            {
                throw new InvalidDataException($"bool byte {value} at offset {reader.BaseStream.Position - 1}");
            }

            return value == 1;
        }

        //---------------------------------------------------------------------------------------------
        private static int? ReadNullableInt(BinaryReader reader)
        {
            return ReadBool(reader) ? reader.ReadInt32() : (int?)null;
        }

        //---------------------------------------------------------------------------------------------
        private static string ReadString(BinaryReader reader)
        {
            return ReadBool(reader) ? reader.ReadString() : null;
        }
    }
}
