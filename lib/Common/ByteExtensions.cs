using System.Linq;

namespace Common
{
    /// <summary>Byte helpers of the hardware protocols.</summary>
    public static class ByteExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>"0A 1F 00" for { 0x0A, 0x1F, 0x00 }; empty for null.</summary>
        public static string ToHexString(this byte[] bytes)
        {
            return bytes == null ? string.Empty : string.Join(" ", bytes.Select(b => b.ToString("X2")));
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Byte n of the value, little-endian: 0 is the lowest byte.</summary>
        public static byte GetByte(this int value, int byteIndex)
        {
            return (byte)(value >> (8 * byteIndex));
        }
    }
}
