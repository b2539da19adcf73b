/*
 * Finds the white calibration strip in a raw camera image and checks that it is tall enough. The
 * constructor derives a minimum row count from the drawer's fiducial spacing and then scans the
 * image at once. The scan splits the image into runs of rows whose brightness is steady and in
 * range, and keeps the longest acceptable run. Non-legacy settings also trim a comfortably large
 * strip toward the minimum. ImageData builds a debayered preview with the strip marked.
 * LoadSettings picks defaults or an XML override and sets the legacy flag from the serial number.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using ToolControlDevice.Hardware.Commands;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
	public class WhiteStripFinder : 
		IFinder
	{
		/// <summary>
		/// Added twice in GetMinNumRows, once for the top edge of the strip and once for the
		/// bottom.
		/// </summary>
		public const int WHITE_STRIP_MARGIN = 8;
		public CalibrationImage CalImage;
		readonly int mNumRowsMin;
		int[] mImageData;
		readonly Settings mSettings;

		public int CameraId { get { return CalImage.CameraId; } }

		public double ApproximateFidSpacing { get; }

		public int DrawerPosition { get; }

		public int TopRowInRawCalibrationSpace { get; private set; }

		public int NumRows { get; private set; }

		/// <summary>
		/// Inclusive: a strip starting at row 40 with 100 rows ends at row 139.
		/// </summary>
		public int BottomRowInRawCalibrationSpace { get { return TopRowInRawCalibrationSpace + NumRows - 1; } }

		[Serializable]
		public class Settings:
			ILoggable
		{
			public double MinNumFids = 5;
			public int NumRowsMax { get; set; } = 320;
			/// <summary>
			/// The largest change in a row's average, compared with the row before, that still
			/// continues the current run.
			/// </summary>
			public int RowDifferenceMax { get; set; } = 4;
			public int RowAvgMin { get; set; } = 100;
			public int RowAvgMax { get; set; } = 240;
			/// <summary>
			/// Fraction above the minimum row count below which a warning summary is produced
			/// instead of trimming the strip.
			/// </summary>
			public decimal WarningMargin { get; set; }=0.06M;
			/// <summary>
			/// If the found feature exceeds the maximum number of rows, then
			/// we will cut it down by this many lines in the beginning and the
			/// end as possible ... up to the point where we would fall below 
			/// the minimum number of rows for a valid measurement
			/// </summary>
			public int NumEdgeRowsToCut { get; set; } = 64;
			/// <summary>
			/// In non-legacy mode, the brightest row average within a run must exceed this for the
			/// run to count as the strip.
			/// </summary>
			public int MinimumMaximumFeatureAverage { get; set; } = 200;
			/// <summary>
			/// Overrides the hardware mode specified in the serial number
			/// </summary>
			public bool? IsLegacyHardware { get; set; }

			public string LogInfo()
			{
				StringBuilder data = new StringBuilder();
				data.Append($"{nameof(MinNumFids)}={MinNumFids};");
				data.Append($"{nameof(NumRowsMax)}={NumRowsMax};");
				data.Append($"{nameof(RowDifferenceMax)}={RowDifferenceMax};");
				data.Append($"{nameof(RowAvgMin)}={RowAvgMin};");
				data.Append($"{nameof(RowAvgMax)}={RowAvgMax};");
				data.Append($"{nameof(WarningMargin)}={WarningMargin};");
				data.Append($"{nameof(IsLegacyHardware)}={IsLegacyHardware};");
				data.Append($"{nameof(NumEdgeRowsToCut)}={NumEdgeRowsToCut};");
				data.Append($"{nameof(MinimumMaximumFeatureAverage)}={MinimumMaximumFeatureAverage};");
				return data.ToString();
			}
		}

		public WhiteStripFinder(CalibrationImage calImage, int drawerPosition, Settings whiteStripSettings)
		{
			// A null settings argument falls back to the defaults.
			mSettings = whiteStripSettings ?? new Settings();
			CalImage = calImage;
			DrawerPosition = drawerPosition;
			// Color camera removes bayer pattern when debayering so assume 
			// monochrome camera resolutions for fid spacing
			ApproximateFidSpacing = CalibrationConstants.Fid.GetApproximatePixelSpacing(drawerPosition);
			mNumRowsMin = GetMinNumRows(ApproximateFidSpacing);
			// All results are computed here, so the properties are final once construction
			// returns.
			FindWhiteFeature();
		}

		int GetMinNumRows(double fidSpacing)
		{
			// For example, 5 fiducials at a spacing of 20 pixels give 100 + 8 + 8 = 116 rows.
			return (int) (mSettings.MinNumFids * fidSpacing) + WHITE_STRIP_MARGIN + WHITE_STRIP_MARGIN;
		}

		void FindWhiteFeature()
		{
			Func<(int numRows, double avgLum), bool> featureShouldBeUpdated;
			Action resizeFeatures = null;

			// Only an explicit true selects legacy mode; null is treated as non-legacy.
			if(mSettings.IsLegacyHardware == true)
			{
				// Legacy hardware don't use the resize features function of Tool Control², nor the create calibration
				// feature.  The features don't get accepted and will not fail the step.
				featureShouldBeUpdated = x => x.numRows > NumRows && x.numRows < mSettings.NumRowsMax;
			}
			else
			{
				featureShouldBeUpdated =
					x => x.numRows > NumRows &&
						x.numRows < mSettings.NumRowsMax &&
						x.avgLum > mSettings.MinimumMaximumFeatureAverage;

				resizeFeatures = () =>
				{
					// With a minimum of 116 rows and a margin of 0.06, this gives ceil(122.96) =
					// 123.
					int minNumRowsWithMargin = (int) Math.Ceiling(mNumRowsMin * (decimal.One + mSettings.WarningMargin));

					// extra for diagnostics
					Log.Write($"BEFORE CHOP ... FEATURE START ={TopRowInRawCalibrationSpace}; NUMROWS = {NumRows}; " +
						$"mNumRowsMin = {mNumRowsMin}");

					// This path runs only when the margin exceeds WarningMargin, which forces
					// NumRows ≥ 123 in the example, so the cut is never negative. For 200 rows the
					// cut is min(64, 77) = 64. For 130 rows it is 7.
					int numRowsToCut = Math.Min(mSettings.NumEdgeRowsToCut, NumRows - minNumRowsWithMargin);
					// The larger half of the cut comes off the top. For a cut of 7, the top moves
					// down 4 rows and the strip shrinks by 7.
					TopRowInRawCalibrationSpace += (int)Math.Ceiling(numRowsToCut / 2.0M);
                    NumRows -= (int)numRowsToCut;

					// extra for diagnostics
					Log.Write($"AFTER CHOP ... FEATURE START ={TopRowInRawCalibrationSpace}; NUMROWS = {NumRows}; " +
								$"mNumRowsMin = {mNumRowsMin}");
				};
			}

			double topRowAverage = 0;
			int featureStartRow = 0;
			double featureMaximumAverage = 0;
			VerifiedSummary = null;

			// Stops one row short of the height because each step reads the current row and the
			// row after it.
			for(int currentRow = 0; currentRow < CalImage.Resolution.Height - 1; ++currentRow)
			{
				// Copies rows currentRow and currentRow+1 and averages them together.
				int[] evenOddOverlayArray = new int[CalImage.Resolution.Width * 2];
                Array.Copy(
					CalImage.ImageData_Raw, 
					currentRow * CalImage.Resolution.Width, 
					evenOddOverlayArray, 
					0, 
					2 * CalImage.Resolution.Width);
				double currentAverage = evenOddOverlayArray.Average();

				// The previous average starts at 0, so the first row breaks a run unless its
				// average is at most RowDifferenceMax.
				double currentRowDifference = Math.Abs(currentAverage - topRowAverage);
				topRowAverage = currentAverage;
				
				if((currentRowDifference > mSettings.RowDifferenceMax)||currentAverage < mSettings.RowAvgMin||
					currentAverage>mSettings.RowAvgMax)
				{
					// The run covers the rows from its start up to, but not including, the
					// breaking row. The breaking row starts the next run.
					int numRows = currentRow - featureStartRow;

					// The check requires more rows than the current best, so the first longest run
					// wins ties. Only runs closed by a break inside the loop are considered.
					if(featureShouldBeUpdated((numRows, featureMaximumAverage)))
					{
						TopRowInRawCalibrationSpace = featureStartRow;
						NumRows = numRows;
					}

					featureStartRow = currentRow;
					featureMaximumAverage = 0;
				}

				// After a break the maximum restarts from the breaking row's own average.
				featureMaximumAverage = Math.Max(featureMaximumAverage, currentAverage);
            }

			if(IsValid)
			{
				// If there is little margin in the pattern, then we give a warning on step page
				decimal percentMargin = NumRows / (decimal)mNumRowsMin - 1.0M;

				// For 120 rows against a minimum of 116, the margin is 0.0345, which is at most
				// 0.06, so the summary reads "=3.4%" and the strip is left uncut.
				if(percentMargin <= mSettings.WarningMargin)
				{
					VerifiedSummary = GUIStrings.WhiteStripMargin + "=" + (percentMargin * 100.0M).ToString("F1", CultureInfo.InvariantCulture) + "%";
				}
				else
				{
					resizeFeatures?.Invoke();
				}
			}
		}

		public bool IsValid
		{
			// NumRows stays 0 when no run qualified, so the result is invalid.
			get { return NumRows >= mNumRowsMin; }
		}

		public Size Resolution { get { return CalImage.Resolution; } }
		public int[] ImageData
		{
			get
			{
				// Built on first access, after the strip has already been found in the
				// constructor.
				if(mImageData == null)
				{
					CreateImageData();
				}
				return mImageData; 
			}
		}		


		void CreateImageData()
		{
			CalibrationImageDebayered calDebayered = new CalibrationImageDebayered(CalImage);
			mImageData = calDebayered.ImageData;
			if(NumRows > 0)
			{
				int whiteRowIndex = (TopRowInRawCalibrationSpace * CalImage.Resolution.Width);
				for(int y = whiteRowIndex, max = whiteRowIndex + (NumRows * Resolution.Width);  y < max; y++)
				{
					// Masks every pixel of the strip's rows with 0x00ff00 so the found strip
					// stands out in the preview.
					mImageData[y] = mImageData[y] & 0x00ff00;
				}
			}
		 }

	

		public List<string> DetailDisplays
		{
			// Shows the strip height found against the minimum needed, such as 130/116.
			get { return new List<string>() { $"📏{NumRows}/{mNumRowsMin}" }; }
		}
		public string VerifiedSummary { get; private set; }

		public string LogInfo()
		{
			StringBuilder result = new StringBuilder();
			result.Append($"{nameof(TopRowInRawCalibrationSpace)}: {TopRowInRawCalibrationSpace}");
			result.Append($"{nameof(NumRows)}: {NumRows}");
			result.Append($"{nameof(mNumRowsMin)}: {mNumRowsMin}");
			result.Append($"{nameof(IsValid)}: {IsValid}");
			result.Append("CalImage: " + CalImage.LogInfo());
			return result.ToString();
		}

		public static Settings LoadSettings(string serialNumber)
		{
			
			Settings settings = null;
			const string OVERRIDE_FILE = @"WhiteStripFinderSettingsOverride.xml";

			// A relative path, resolved against the process's current directory. A file that
			// exists but cannot be read stops the step with XmlFileNotReadable.
			if(File.Exists(OVERRIDE_FILE))
			{
				try
				{
					settings = XmlReaderSafe.ReadFromXmlFile<Settings>(OVERRIDE_FILE);
				}
				catch(Exception e)
				{
					throw new ToolControlException(ConditionCodes.XmlFileNotReadable.CodeInfo(ConditionLocations.WhiteStripFinder,
					e.Message));
				}
			}

			bool IsSerialNumberLegacyHardware()
			{
				try
				{
					ToolControlSystem.DeviceInfo.HardwareVersionTypes hardware = SerialNumberValidator.GetDeviceInfoFromSerialNumber(serialNumber).HardwareVersion;
					// Four hardware versions count as legacy.
					return hardware == ToolControlSystem.DeviceInfo.HardwareVersionTypes.Cornerstone1000 ||
							hardware == ToolControlSystem.DeviceInfo.HardwareVersionTypes.Full_PEC_Full_Controller ||
							hardware == ToolControlSystem.DeviceInfo.HardwareVersionTypes.Half_PEC_Full_Controller ||
							hardware == ToolControlSystem.DeviceInfo.HardwareVersionTypes.Legacy;
				}
				catch(Exception e)
				{
					Log.Write(Log.Type.Error, $"Unexpectedly failed picking hardware type ... assuming non-legacy: {e}");
				}

				   // in the case it can't be determined, assume it's not legacy
				   return false;
			}

			// Computed in both branches: it either fills in the defaults or supplies a missing
			// override value.
			bool isLegacy = IsSerialNumberLegacyHardware();
			
			if(settings == null)
			{
				settings = new Settings()
				{
					IsLegacyHardware = isLegacy
				};
				Log.Write("Using default settings: " + settings.LogInfo());
			}
			else
			{
				Log.Write("Settings Override File Detected: " + settings.LogInfo());
				// An IsLegacyHardware set in the override file wins over the serial number. Only a
				// missing value is taken from it.
				settings.IsLegacyHardware = settings.IsLegacyHardware ?? isLegacy;

				if(settings.IsLegacyHardware != isLegacy)
				{
					Log.Write(Log.Type.Warning, $"Overriding serial number hardware mode: " +
						$"{nameof(Settings.IsLegacyHardware)} = {settings.IsLegacyHardware}");
				}
			}
			
			return settings;
		}
	}
}
