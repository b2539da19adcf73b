/*
 * Parses a camera tool-detection payload into a drawer number and one color signature per region.
 * It also converts signature colors from hue/saturation/intensity to WPF brushes. Each signature
 * record holds a region id, a partial flag and ten 4-byte colors, and colors with zero percent are
 * dropped. For JSON, a color is written as a compact four-number array under "V".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using System.Windows.Media;

namespace ToolControlDevice.Hardware.CameraBoard
{
    public class ToolDetectionRoiData
    {
        /// <summary>
        /// 2 bytes of region id, 2 bytes of partial flag, and 10 colors of 4 bytes each gives 44.
        /// </summary>
        private const int BYTES_PER_REGION_SIGNATURE = 44;
        public const int NUM_COLORS_PER_SIGNATURE = 10;

        public int Drawer;
        public List<SignatureData> Signatures;

        public ToolDetectionRoiData(byte[] payload)
        {
            int index = 0;

            Drawer = payload[index++];
            Drawer += payload[index++] << 8;

            // # region-signature pairs * BYTES_PER_REGION_SIGNATURE
            int nRois = payload.Length / BYTES_PER_REGION_SIGNATURE;
            // A 90-byte payload gives 90 / 44 = 2 regions.
            Signatures = new List<SignatureData>(nRois);

            var numColors = NUM_COLORS_PER_SIGNATURE;
            for (var i = 0; i < nRois; i++)
            {
                // A failure inside one region is logged with the read position and loop counters,
                // and that region's signature is left out; the loop then goes on to the next
                // region.
                try
                {
                    var signatureData = new SignatureData(numColors);
                    signatureData.CameraRegionID = payload[index++];
                    signatureData.CameraRegionID += payload[index++] << 8;

                    // Partial is true when the little-endian 16-bit field is nonzero.
                    signatureData.Partial = (payload[index++] + (payload[index++] << 8)) != 0;

                    for (var j = 0; j < numColors; j++)
                    {
                        // The bytes come in the order hue, saturation, intensity, percent,
                        // matching the constructor's parameters.
                        var colorData = new ColorData(payload[index++], payload[index++], payload[index++], payload[index++]);

                        if (colorData.Percent > 0)
                        {
                            signatureData.Colors.Add(colorData);
                        }
                    }

                    Signatures.Add(signatureData);
                }
                catch (Exception e)
                {
                    Log.Write(e);
                    Log.Write($"debug payloadIndex {index} nRois {nRois} i {i} ");
                }
            }
        }
    }

    public class SignatureData
    {
        public bool Partial;
        public int CameraRegionID;
        public List<ColorData> Colors;

        public SignatureData(int maxColors)
        {
            Colors = new List<ColorData>(maxColors);
        }
    }

    public class ColorData
    {
        #region Constants

        [Newtonsoft.Json.JsonIgnore]
        public int Hue;
        public const int NUM_HUES = 128;
        private const double HUE_MAX_VALUE = NUM_HUES - 1; // Max Hue = 127

        [Newtonsoft.Json.JsonIgnore]
        public int Saturation;
        public const int NUM_SATURATIONS = 32; // Max Sat = 31
        private const double SATURATION_MAX_VALUE = NUM_SATURATIONS - 1;

        [Newtonsoft.Json.JsonIgnore]
        public int Intensity;
        public const int NUM_INTENSITIES = 256; // Max Int = 255
        private const double INTENSITY_MAX_VALUE = NUM_INTENSITIES - 1;

        [Newtonsoft.Json.JsonIgnore]
        public int Percent;
        public const double PERCENT_MAX_VALUE = 255;

        [Newtonsoft.Json.JsonProperty("V")]
        public int[] Values 
        { 
            get 
            {
                return new int[] { Percent, Hue, Saturation, Intensity };
            }
            set
            {
                Percent = value[0];
                Hue = value[1];
                Saturation = value[2];
                Intensity = value[3];
            }
        }

        #endregion

        public ColorData(byte hue, byte saturation, byte intensity, byte percent)
        {
            Hue = hue;
            Saturation = saturation;
            Intensity = intensity;
            Percent = percent;
        }

        // Convert HSI to RGB color space assuming equal chroma (C1=C2) 
        public Brush ToBrush()
        {
            // Hue 0-127 is spread over 0-360 degrees, and saturation 0-31 and intensity 0-255 are
            // scaled to 0-1. For example, hue 64 gives 360 * 64 / 127, about 181.4 degrees.
            double hueAngle = 360 * Hue / HUE_MAX_VALUE;
            double saturation = Saturation / SATURATION_MAX_VALUE;
            double intensity = Intensity / 255d;

            // With intensity 0.5 and saturation 1, chroma is 1 and the offset is 0, which gives a
            // fully saturated color.
            double chroma = (1 - Math.Abs(2 * intensity - 1)) * saturation;
            double lightnessOffset = intensity - chroma / 2;

            double huePrime = hueAngle / 60;
            double huePrimeMod2 = huePrime % 2;
            // Computes the second-largest channel for the hue's 60-degree sector.
            double intermediateX = chroma * (1 - Math.Abs(huePrimeMod2 - 1));

            // Adds the offset back, scales to 0-255, and caps the result at 255.
            Func<double, byte> PrimeToByte = (primeValue) =>
            {
                return (byte)Math.Min(255, Math.Round(255 * (primeValue + lightnessOffset)));
            };

            double primeR, primeG, primeB;
            // The sector picks which channel gets chroma and which gets the intermediate value;
            // 181.4 degrees falls in 180-240, giving R 0, G intermediate, B chroma.
            if (hueAngle < 60)
            {
                primeR = chroma;
                primeG = intermediateX;
                primeB = 0;
            }
            else if (hueAngle < 120)
            {
                primeR = intermediateX;
                primeG = chroma;
                primeB = 0;
            }
            else if (hueAngle < 180)
            {
                primeR = 0;
                primeG = chroma;
                primeB = intermediateX;
            }
            else if (hueAngle < 240)
            {
                primeR = 0;
                primeG = intermediateX;
                primeB = chroma;
            }
            else if (hueAngle < 300)
            {
                primeR = intermediateX;
                primeG = 0;
                primeB = chroma;
            }
            else
            {
                primeR = chroma;
                primeG = 0;
                primeB = intermediateX;
            }

            var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                255, PrimeToByte(primeR), PrimeToByte(primeG), PrimeToByte(primeB)));

            // A frozen brush cannot be changed and can be used from threads other than the one
            // that created it.
            brush.Freeze();

            return brush;
        }

        public string LogInfo()
        {
            // Fixed-width fields keep logged colors aligned in columns.
            return $"{Percent,3} {Hue,2} {Saturation,2} {Intensity,2}; ";
        }
    }
}
