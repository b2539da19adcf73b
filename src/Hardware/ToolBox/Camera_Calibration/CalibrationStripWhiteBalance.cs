/*
 * Works out per-channel analog gain settings for a camera from a calibration strip image.
 * CalculateStats averages the raw Bayer pixels of each colour inside a circle around every
 * fiducial. CalculateColorGains then picks a target colour of fixed hue and saturation at a
 * lightness taken from those averages and converts it to gains with the camera's current analog
 * gains. It adjusts the lightness once according to which gain is largest and recomputes the
 * target and gains. RGB holds both the channel averages and the gains, and every step adds to a
 * log string.
 */
using System;
using System.Linq;
using System.Text;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
    public class CalibrationStripWhiteBalance
    {
        private const double FID_RADIUS_PERCENT_TO_ANALYZE = 0.5;
        private const double TARGET_HUE = 3.225;// This is 185 degrees, in radians
        private const double TARGET_SAT = 0.1958;
        private const int MAX_ADC_VALUE = 255;

        private CalibrationStripFinder mFinder;
        /// <summary>
        /// Set once in the constructor and capped at 31 per channel.
        /// </summary>
        public RGB ColorGains { get; }
        private StringBuilder mLogInfo = new StringBuilder();

        public CalibrationStripWhiteBalance(CalibrationStripFinder finder)
        {
            mFinder = finder;
            var stripStats = CalculateStats(finder);
            mLogInfo.Append("Stats: " + stripStats.LogInfo());
            ColorGains = CalculateColorGains(stripStats);
        }

        private RGB CalculateStats(CalibrationStripFinder finder)
        {
            var fids = finder.CalibrationStripSegment.SelectMany(c => c.Fids).ToList();
            // Works out to one sixth of the fiducial spacing; a spacing of 30 pixels samples a
            // circle of radius 5 around each centre.
            double avgRadius = finder.FidSpacing * (2.0 / 3) * FID_RADIUS_PERCENT_TO_ANALYZE / 2;

            int redSum = 0;
            int redCount = 0;
            int greenSum = 0;
            int greenCount = 0;
            int blueSum = 0;
            int blueCount = 0;
            foreach (var fid in fids)
            {
                var minX = (int)Math.Floor(fid.Center.X - avgRadius);
                var maxX = (int)Math.Ceiling(fid.Center.X + avgRadius);
                var minY = (int)Math.Floor(fid.Center.Y - avgRadius);
                var maxY = (int)Math.Ceiling(fid.Center.Y + avgRadius);
                // Scans the square around the circle and keeps only pixels within the radius.
                for (int x = minX; x <= maxX; x++)
                {
                    for (int y = minY; y <= maxY; y++)
                    {
                        if (fid.Distance(x, y) <= avgRadius)
                        {
                            // The raw image is row-major, and each pixel's Bayer colour is found
                            // from its row and column; both green positions count toward green.
                            int i = x + y * finder.Resolution.Width;
                            switch (BayerIndices.GetPixelColor(y, x))
                            {
                                case BayerIndices.PixelColor.Red:
                                    redSum += finder.CalImage.ImageData_Raw[i];
                                    redCount += 1;
                                    break;
                                case BayerIndices.PixelColor.Green1:
                                case BayerIndices.PixelColor.Green2:
                                    greenSum += finder.CalImage.ImageData_Raw[i];
                                    greenCount += 1;
                                    break;
                                case BayerIndices.PixelColor.Blue:
                                    blueSum += finder.CalImage.ImageData_Raw[i];
                                    blueCount += 1;
                                    break;
                            }
                        }
                    }
                }
            }

            // Sums and counts are ints, so each average is truncated. A colour with no sampled
            // pixel makes its division throw DivideByZeroException.
            return new RGB(redSum / redCount, greenSum / greenCount, blueSum / blueCount);
        }

        private RGB CalculateColorGains(RGB stats)
        {
            const double MIN_ANALOG_GAIN = 31;

            // Determine lightness (luminosity) of the strip.
            var max = Math.Max(stats.Red, Math.Max(stats.Green, stats.Blue)) / MAX_ADC_VALUE;
            var min = Math.Min(stats.Red, Math.Min(stats.Green, stats.Blue)) / MAX_ADC_VALUE;
            // Lightness is the mean of the largest and smallest channel averages, scaled to 0 to 1
            // by the ADC maximum.
            var lightness = (max + min) / 2;

            var targetRGB = LightnessToRedGreenBlue(lightness);
            var adjustedGains = AdjustedRGBGainsFromAdjustedRGBValues(targetRGB, stats);
            mLogInfo.Append($" Round 1: Lightness={lightness:0.00}; Target={targetRGB.LogInfo()} Gains={adjustedGains.LogInfo()}");
            // The branch is chosen by the largest round-one gain, and it recomputes lightness from
            // that channel's target scaled down by the gain cap.
            if (adjustedGains.Red >= adjustedGains.Green && adjustedGains.Red >= adjustedGains.Blue)
            {
                // Calculate the maximum lightness that will not saturate red using adjusted gains.
                var adjustedRedTarget = targetRGB.Red * MIN_ANALOG_GAIN / adjustedGains.Red;
                var lightnessMaxWithROrangeLimit = adjustedRedTarget / (1 - TARGET_SAT);
                var lightnessMaxWithRoseLimit = (adjustedRedTarget + TARGET_SAT) / (1 + TARGET_SAT);
                // Pick whichever allows lower lightness while keeping saturation
                lightness = Math.Min(lightnessMaxWithROrangeLimit, lightnessMaxWithRoseLimit);
            }
            else if (adjustedGains.Green >= adjustedGains.Blue)
            {
                // Calculate the maximum lightness that will not saturate green using adjusted gains.
                var adjustedGreenTarget = targetRGB.Green * MIN_ANALOG_GAIN / adjustedGains.Green;
                var radius = 2 * TARGET_SAT * (0.5 - Math.Abs(TARGET_HUE % 2 - 1));
                var lightnessMaxWithAvocadoLimit =                      adjustedGreenTarget / (radius + 1.0);
                var lightnessMaxWithRoseLimit = (adjustedGreenTarget - radius) / (1.0 - radius);
                // Pick whichever allows lower lightness while keeping saturation
                lightness = Math.Min(lightnessMaxWithAvocadoLimit, lightnessMaxWithRoseLimit);
            }
            else // Blue is greatest
            {
                // Calculate the maximum lightness that will not saturate blue using adjusted gains.
                var adjustedBlueTarget = targetRGB.Blue * MIN_ANALOG_GAIN / adjustedGains.Blue;
                var lightnessMaxWithRoseLimit = adjustedBlueTarget / (1 + TARGET_SAT);
                var lightnessMaxWithAvocadoLimit = (adjustedBlueTarget - TARGET_SAT) / (1 - TARGET_SAT);
                lightness = Math.Max(lightnessMaxWithRoseLimit, lightnessMaxWithAvocadoLimit);
            }

            // Round two repeats the target and gain calculation at the adjusted lightness; only
            // these gains are returned.
            targetRGB = LightnessToRedGreenBlue(lightness);
            adjustedGains = AdjustedRGBGainsFromAdjustedRGBValues(targetRGB, stats);
            mLogInfo.Append($" Round 2: Lightness={lightness:0.00}; Target={targetRGB.LogInfo()} Gains={adjustedGains.LogInfo()}");

            // Each gain is rounded half away from zero and capped at 31. Only this upper cap is
            // applied.
            return new RGB(
                (int)Math.Min(MIN_ANALOG_GAIN, Math.Round(adjustedGains.Red, MidpointRounding.AwayFromZero)),
                (int)Math.Min(MIN_ANALOG_GAIN, Math.Round(adjustedGains.Green, MidpointRounding.AwayFromZero)),
                (int)Math.Min(MIN_ANALOG_GAIN, Math.Round(adjustedGains.Blue, MidpointRounding.AwayFromZero)));
        }

        private RGB LightnessToRedGreenBlue(double lightness)
        {
            // Example: at lightness 0.5, C = 0.1958, X = C * 0.775 = 0.1517 and m = 0.4021, giving
            // R 0.4021, G 0.5538, B 0.5979. For lightness in 0 to 1, red is lowest and blue
            // highest.
            var C = (1 - Math.Abs(2 * lightness - 1)) * TARGET_SAT;
            var X = C * (1 - Math.Abs(TARGET_HUE % 2 - 1));
            var m = lightness - (C / 2);
            return new RGB(m, X + m, C + m);
        }

        private RGB AdjustedRGBGainsFromAdjustedRGBValues(RGB newRGB, RGB stats)
        {
            // If analog is adjusted for the camera, scale it in the adjusted RGB values;
            var redCamera = mFinder.CalImage.RedGainAnalog & 0x3F;
            var greenCamera = mFinder.CalImage.GreenGainAnalog & 0x3F;
            var blueCamera = mFinder.CalImage.BlueGainAnalog & 0x3F;

            // The target is scaled to ADC units, divided by the measured average and multiplied by
            // the current gain. For example, target 0.4 and average 102 with gain 20 give 255 *
            // 0.4 / 102 * 20 = 20, so the gain stays the same when the measurement already
            // matches.
            var redGain = MAX_ADC_VALUE * newRGB.Red / stats.Red * redCamera;
            var greenGain = MAX_ADC_VALUE * newRGB.Green / stats.Green * greenCamera;
            var blueGain = MAX_ADC_VALUE * newRGB.Blue / stats.Blue * blueCamera;
            return new RGB(redGain, greenGain, blueGain);
        }

        public string LogInfo()
        {
            return mLogInfo.ToString();
        }
    }

    /// <summary>
    /// Channel values as doubles, used both for pixel averages on the 0 to 255 scale and for gains
    /// and normalized targets.
    /// </summary>
    public class RGB
    {
        public double Red;
        public double Green;
        public double Blue;

        public RGB(double r, double g, double b)
        {
            Red = r;
            Green = g;
            Blue = b;
        }

        public string LogInfo()
        {
            return $"R={Red:0.00}; G={Green:0.00}; B={Blue:0.00};";
        }
    }
}
