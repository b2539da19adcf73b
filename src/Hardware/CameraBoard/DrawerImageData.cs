/*
 * Holds one drawer image as a bitmap, together with its drawer number, whether the drawer was
 * closed, and a horizontal offset that places it on a stitched canvas. An instance is built either
 * from an already decoded bitmap, or from a camera payload made of a short header followed by
 * encoded image bytes. Both paths set the bitmap to 96 dpi so pieces and the stitched canvas share
 * one resolution.
 */
using System;
using System.Drawing;
using System.Windows;

namespace ToolControlDevice.Hardware.CameraBoard
{
    public class DrawerImageData
    {
        public Bitmap DecodedImage;
        public int YOffset;
        public int Drawer;
        public bool IsClosedImage;

        public DrawerImageData(Bitmap bitmap, int drawer, bool isClosed)
        {
            YOffset = 0;
            DecodedImage = bitmap;
            DecodedImage.SetResolution(96, 96);
            Drawer = drawer;
            IsClosedImage = isClosed;
        }

        /// <summary>
        /// Payload layout: byte 0 is the drawer, byte 1 is the closed flag, bytes 2-3 are a
        /// little-endian signed 16-bit offset, byte 4 is skipped, and the remaining bytes are the
        /// encoded image.
        /// </summary>
        public DrawerImageData(byte[] payload)
        {
            int index = 0;

            Drawer = payload[index++];
            IsClosedImage = payload[index++] == 0x01;

            YOffset = payload[index++];
            YOffset += (payload[index++] << 8);
            // The two bytes are rebuilt as unsigned and then sign-extended. For example, bytes
            // 0xF6 and 0xFF give 65526, which exceeds 32767, and subtracting 65536 yields -10.
            if (YOffset > Int16.MaxValue)
            {
                YOffset -= (int)UInt16.MaxValue + 1;
            }

            index++;

            // The stream stays open for the lifetime of the bitmap, which reads from it.
            var ms = new System.IO.MemoryStream(payload, index, payload.Length - index);
            DecodedImage = (Bitmap)Bitmap.FromStream(ms);

            DecodedImage.SetResolution(96, 96);
        }
    }
}
