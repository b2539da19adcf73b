using System;
using System.Collections.Generic;
using System.IO;

namespace ToolControlDevice.Hardware.Boot
{
    /// <summary>SRecord Parser.</summary>
    public static class SFileParser
    {
        /// <summary>Reads data from SFile and returns iterable enumerable to allow to release SFile after each iteration.
        /// Provides line contents by byte array starting with 32-bit address, and optionally containing up to 128 bytes of data.
        /// Each byte array is 5 to 132 bytes long.</summary>
        public static IEnumerable<byte[]> ReadDataFromSFile(string sFileName)
        {
            // Open SFile, and read for data
            using (FileStream gFileStream = File.Open(sFileName, FileMode.Open,
                FileAccess.Read, FileShare.Read))
            {
                using (var gSFileReader = new StreamReader(gFileStream))
                {
                    string currentLine;
                    while ((currentLine = gSFileReader.ReadLine()) != null)
                    {
                        // Blank or truncated lines are skipped before indexing, so short trailing
                        // lines do not cause an error.
                        if (currentLine.Length < 4)
                        {
                            // Too short for any S-file record
                            continue;
                        }
                        // Check first character for 'S'
                        if (currentLine[0] != 'S')
                        {
                            throw new FormatException($"Unexpected first character in download file line, was {currentLine[0]} instead of expected 'S'");
                        }
                        // S1 records are used for standard data records with 16 bit addresses, S2 for 24 bit, S3 for 32 bit
                        int dataOffset;
                        // dataOffset is the number of address bytes: 2 for S1, 3 for S2 and 4 for
                        // S3.
                        if (currentLine[1] == '1')
                        {
                            dataOffset = 2;
                        }
                        else if (currentLine[1] == '2')
                        {
                            dataOffset = 3;
                        }
                        else if (currentLine[1] == '3')
                        {
                            dataOffset = 4;
                        }
                        else
                        {
                            // Skip header, count, end of file, end of segment records
                            continue;
                        }
                        // Calculate checksum for line
                        byte checkSum = 0;
                        // The count field covers the address, data and checksum bytes of the
                        // record.
                        byte count = (byte)((CharToHex((byte)currentLine[2]) << 4) + CharToHex((byte)currentLine[3]));
                        checkSum += count;
                        // Collect message and add to checksum
                        var programLine = new byte[count - dataOffset + 4 - 1];
                        // 32 bit address capacity is irrelevant unless receiving Sn records.
                        // Programming still percolates down to 32-bit addresses, so set those to 0.
                        int programLinePos = 4 - dataOffset;

                        // Address collection
                        // Collect address from line data
                        var address = new byte[4];
                        // Offset index in array by high bits of address for shorter addresses (n < 32)
                        for (int byteIndex = 0; byteIndex < dataOffset; byteIndex++)
                        {
                            address[programLinePos++] = (byte)((CharToHex((byte)currentLine[4 + byteIndex * 2]) << 4) +
                                            CharToHex((byte)currentLine[5 + byteIndex * 2]));
                        }
                        // Append program line bytes in individual bytes with endian swapping
                        int programPackileCol = 0;
                        // Adjust to little endian
                        for (int byteOffset = 3; byteOffset >= 0; byteOffset--)
                        {
                            programLine[programPackileCol++] = address[byteOffset];
                            // The checksum adds each address byte; the zero bytes used as padding
                            // do not change the sum.
                            checkSum += address[byteOffset];
                        }
                        // Sum all bytes except the checksum on the line
                        int byteIterator = (dataOffset + 2) * 2;
                        // The address and checksum bytes are removed from the count, leaving only
                        // the number of data bytes.
                        count -= (byte)(dataOffset + 1);
                        for (int programDataIndex = 0; programDataIndex < count; programDataIndex++)
                        {
                            var newByte = (byte)((CharToHex((byte)currentLine[byteIterator]) << 4) + CharToHex((byte)currentLine[byteIterator + 1]));
                            byteIterator += 2;
                            programLine[programPackileCol++] = newByte;
                            checkSum += newByte;
                        }
                        // Verify checksum at end of line
                        var checkSumByte =
                            (byte)((CharToHex((byte)currentLine[byteIterator]) << 4) + CharToHex((byte)currentLine[byteIterator + 1]));
                        checkSum += checkSumByte;
                        // The sum of count, address, data and checksum bytes must be 0xFF modulo
                        // 256, which is the one's-complement rule of S-records.
                        if (checkSum != 0xff)
                        {
                            throw new FormatException("Line checksum error");
                        }
                        yield return programLine;
                    }
                }
            }
        }
        private static byte CharToHex(byte val)
        {
            if (val > '9')
            {
                // The offset of '7' maps 'A' to 10 and 'F' to 15; only uppercase hex digits are
                // decoded correctly.
                return (byte)(val - (byte)'7');
            }
            return (byte)(val - '0');
        }
    }
}
