/*
 * Runs a continuous capture loop for one camera during calibration. Whenever
 * mPendingConfigDataAdjustment is set, the next TakeImage sends mAlteredConfigData to the device
 * instead of taking an image. Each finished config write requests an image, and each image
 * response is analyzed by a derived-class finder before the next request. User commands and the
 * public scan methods all go through ChangeMode, which edits the pending config under mLockObject
 * and restarts the loop only if it had stopped in Waiting, Verified or Disposed. After each image,
 * DetermineNextStep moves the mode on and fires the valid-search or verification callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

using Common;

using static ToolControlDevice.Hardware.CameraBoard.CameraCalibrationData;
using ToolControlDevice.Hardware.Commands;

using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.Images;
using ToolControlGUI.Shared.SelectorLists;

using ToolControlDevice.Hardware.Interfaces;

using ToolControlSystem.DisplayClasses;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Toolbox.Camera_Calibration
{
	/// <summary>
	/// Subclasses must supply GetFinder. They may also override SpecificImageProcessing,
	/// SpecificLogInfo and IsValid to change how an image counts as valid.
	/// </summary>
	public abstract class CameraController : AbstractImageOverlayVM
	{
		/// <summary>
		/// Waiting, Verified and Disposed stop the image loop, as ImagesStopped checks; every other
		/// mode keeps requesting images. The brightness-step and full-view modes fall back to
		/// Analyzing after the next processed image.
		/// </summary>
		public enum Modes
		{
			AutoBrightness,
			DecreasingBrightness,
			IncreasingBrightness,

			ValidSearchStarting,
			VerificationStarting,

			FullCameraView,
			FullCameraViewCancel,

			Analyzing,
			Waiting,
			Verified,
			Disposed
		}
		private readonly Action<CameraController> mOverlayFinishedCallback;
		protected IDisplayManagerInfo mInfo;
		/// <summary>
		/// Set by Dispose and invoked by TakeImage with CameraId once the loop reaches Disposed.
		/// </summary>
		private Action<int> mDisposedCallback;

		private bool mIsExpanded;
		private bool mDisplayRawImage;
		private Modes mCurrentMode;

		private string mUserInstructions;
		/// <summary>
		/// Consumed by the next UpdateUserInstructions call, which shows it once instead of the
		/// mode text and then clears it.
		/// </summary>
		protected string mUserInstructionsOverride;

		private const string BRIGHTNESS_SYMBOL = "💡";
		/// <summary>
		/// Shared starting values; the constructor layers configOverride on top of them to build
		/// mConfigOverride.
		/// </summary>
		protected static readonly CameraChipConfigData mConfigDefaults = new()
		{
			RowSize = 0x120,
			RowStartImageSpace = -0x4CC,
			ColumnStart = 0x2A0,
			ColumnSize = 0x5*0x100,
			ShutterWidth = 0x30,
		};

		private readonly IHardwareCommandExecuter mCamera;

		/// <summary>
		/// 0x30 * 0x10 = 768. SendConfigData wraps any shutter width outside 0..768 to the opposite
		/// end.
		/// </summary>
		private const int SHUTTER_WIDTH_MAX = 0x30 * 0x10;

		private const int SHUTTER_WIDTH_MIN = 0x10;
		private const int SHUTTER_WIDTH_STEP = 0x10;

		//If a lower shutter width value was deemed too low in a previous run, use this value
		private readonly int mShutterWidthMin;

		/// <summary>
		/// mConfigOverride is the baseline window that FullCameraViewCancel restores.
		/// mAlteredConfigData is the working config that commands edit and SendConfigData sends.
		/// </summary>
		private readonly CameraChipConfigData mConfigOverride;
		protected CameraChipConfigData mAlteredConfigData;
		private bool mPendingConfigDataAdjustment;

		/// <summary>
		/// Shutter width reported with the last processed image; AutoBrightness steps up from this
		/// value.
		/// </summary>
		private int? mShutterWidthLower;

		/// <summary>
		/// Serializes mode, config and pending-flag changes between UI commands and the background
		/// tasks that handle device responses.
		/// </summary>
		private readonly object mLockObject = new();
		private IFinder mValidFinder;

		private Action<int> mValidCallback;
		private Action<int> mVerifiedCallback;

		/// <summary>
		/// Starts at zero and is only ever reset to zero or decremented, so with this code the
		/// verification callback fires on the first valid image.
		/// </summary>
		private int mVerifyCount;

		protected abstract IFinder GetFinder(CalibrationImage calImage);

		protected CameraController(
			IHardwareCommandExecuter camera,
			IDisplayManagerInfo info,
			CameraChipConfigData configOverride = null,
			int minimumShutterWidth = 0,
			Action<CameraController> overlayFinishedCallback = null)
			: base("", info, true)
		{
			Log.Write($"Staring for camera {camera.DeviceId} (one-indexed)");

			mInfo = info;
			mOverlayFinishedCallback = overlayFinishedCallback;

			mConfigOverride = new CameraChipConfigData(mConfigDefaults);
			if(configOverride != null)
			{
				mConfigOverride.Update(configOverride);
			}
			// For example, minimumShutterWidth 0 gives 16, and 64 gives 64.
			mShutterWidthMin = Math.Max(SHUTTER_WIDTH_MIN, minimumShutterWidth);

			mCamera = camera;

			StartAnalyzingCommand = new AdvancedCommand(
				info.ErrorHandlerFactory,
				ConditionLocations.CameraControllerStartAnalyzing,
				HandlerType.None)
			{
				CanExecuteDelegate = _ => StartAnalyzingCommandCanExecute(),
				ExecuteDelegate = _ => StartAnalyzingCommandExecute(),
			};
			var start = new NameId(NameId.None, "▶️");
			mButtonChoices.Add(new ScreenObjectSelectorDisplay(start, StartAnalyzingCommand, message: ImmediateFeedback.None, longName: GUIStrings.Start));

			PauseCommand = new AdvancedCommand(
				info.ErrorHandlerFactory,
				ConditionLocations.CameraControllerPause,
				HandlerType.None)
			{
				CanExecuteDelegate = _ => PauseCommandCanExecute(),
				ExecuteDelegate = _ => PauseCommandExecute(),
			};
			var pause = new NameId(NameId.None, "⏸️");
			mButtonChoices.Add(new ScreenObjectSelectorDisplay(pause, PauseCommand, message: ImmediateFeedback.None, longName: GUIStrings.Pause));

			StartAutoBrightnessCommand = new AdvancedCommand(
				info.ErrorHandlerFactory,
				ConditionLocations.CameraControllerAutoBrightness,
				HandlerType.None)
			{
				CanExecuteDelegate = _ => StartAutoBrightnessCommandCanExecute(),
				ExecuteDelegate = _ => StartAutoBrightnessCommandExecute(),
			};
			var autoBrightness = new NameId(NameId.None, BRIGHTNESS_SYMBOL);
			mButtonChoices.Add(
				new ScreenObjectSelectorDisplay(
					autoBrightness,
					StartAutoBrightnessCommand,
					message: ImmediateFeedback.None,
					name: GUIStrings.ImageBrightness,
					longName: $"{GUIStrings.ImageBrightness}: {GUIStrings.AutomaticAbbrev}"));

			IncreaseBrightnessCommand = new AdvancedCommand(
				info.ErrorHandlerFactory,
				ConditionLocations.CameraControllerIncreaseBrightness,
				HandlerType.None)
			{
				CanExecuteDelegate = _ => IncreaseBrightnessCommandCanExecute(),
				ExecuteDelegate = _ => IncreaseBrightnessCommandExecute(),
			};
			var increase = new NameId(NameId.None, "▲");
			mButtonChoices.Add(
				new ScreenObjectSelectorDisplay(
					increase,
					IncreaseBrightnessCommand,
					message: ImmediateFeedback.None,
					name: GUIStrings.ImageBrightness,
					longName: $"{GUIStrings.ImageBrightness}: {GUIStrings.Increase}"));

			DecreaseBrightnessCommand = new AdvancedCommand(
				info.ErrorHandlerFactory,
				ConditionLocations.CameraControllerDecreaseBrightness,
				HandlerType.None)
			{
				CanExecuteDelegate = _ => DecreaseBrightnessCommandCanExecute(),
				ExecuteDelegate = _ => DecreaseBrightnessCommandExecute(),
			};
			var decrease = new NameId(NameId.None, "▼");
			mButtonChoices.Add(
				new ScreenObjectSelectorDisplay(
					decrease,
					DecreaseBrightnessCommand,
					message: ImmediateFeedback.None,
					name: GUIStrings.ImageBrightness,
					longName: $"{GUIStrings.ImageBrightness}: {GUIStrings.Decrease}"));

			ExpandedWindowCommand = new AdvancedCommand(
				info.ErrorHandlerFactory,
				ConditionLocations.CameraControllerExpandedWindow,
				HandlerType.None)
			{
				CanExecuteDelegate = _ => ExpandedWindowCommandCanExecute(),
				ExecuteDelegate = _ => ExpandedWindowCommandExecute(),
			};
			var expand = new NameId(NameId.None, "⛶");
			mButtonChoices.Add(
				new ScreenObjectSelectorDisplay(
					expand,
					ExpandedWindowCommand,
					message: ImmediateFeedback.None,
					name: GUIStrings.Options,
					longName: GUIStrings.CameraViewFullToggleButton));

			DisplayRawImageToggleCommand = new AdvancedCommand(
				info.ErrorHandlerFactory,
				ConditionLocations.CameraControllerDisplayRawImage,
				HandlerType.None)
			{
				CanExecuteDelegate = _ => DisplayRawImageToggleCommandCanExecute(),
				ExecuteDelegate = _ => DisplayRawImageToggleCommandExecute(),
			};
			var displayMode = new NameId(NameId.None, "🎨");
			mButtonChoices.Add(
				new ScreenObjectSelectorDisplay(
					displayMode,
					DisplayRawImageToggleCommand,
					message: ImmediateFeedback.None,
					name: GUIStrings.Options,
					longName: GUIStrings.CameraViewEnhancedToggleButton));

			// Analyzing is not a stopped mode, so the loop started below keeps requesting images.
			CurrentMode = Modes.Analyzing;

			mAlteredConfigData = new CameraChipConfigData(mConfigOverride);
			mPendingConfigDataAdjustment = true;

			// Because the pending flag is set, this first call sends the config; the write's
			// response then starts the image loop.
			TakeImage();
		}

		protected void WriteToLog(string message)
		{
			Log.Write($"CameraID {CameraId}: {message}");
		}

		public void Dispose(Action<int> callback)
		{
			mDisposedCallback = callback;
			// Returns at once; disposal completes later, when the loop reaches TakeImage in
			// Disposed mode and calls the callback.
			ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.CameraControllerDispose, mInfo,
				() =>
				{
					ChangeMode(Modes.Disposed);
				});
		}

		protected override void OnFinished()
		{
			mOverlayFinishedCallback?.Invoke(this);
			base.OnFinished();
		}

		#region Commands

		public ICommand StartAutoBrightnessCommand { get; }
		private void StartAutoBrightnessCommandExecute()
		{
			WriteToLog("User input");
			ChangeMode(Modes.AutoBrightness);
		}
		private bool StartAutoBrightnessCommandCanExecute()
		{
			return true;
		}

		public ICommand PauseCommand { get; }
		private void PauseCommandExecute()
		{
			WriteToLog("User input");
			ChangeMode(Modes.Waiting);
		}
		private bool PauseCommandCanExecute()
		{
			return true;
		}

		public ICommand IncreaseBrightnessCommand { get; }
		private void IncreaseBrightnessCommandExecute()
		{
			WriteToLog("User input");
			ChangeMode(Modes.IncreasingBrightness);
		}
		private bool IncreaseBrightnessCommandCanExecute()
		{
			return true;
		}

		public ICommand DecreaseBrightnessCommand { get; }
		private void DecreaseBrightnessCommandExecute()
		{
			WriteToLog("User input");
			ChangeMode(Modes.DecreasingBrightness);
		}
		private bool DecreaseBrightnessCommandCanExecute()
		{
			return true;
		}

		public ICommand ExpandedWindowCommand { get; }
		private void ExpandedWindowCommandExecute()
		{
			WriteToLog("User input");
			// mIsExpanded is flipped only after the mode change, so repeated presses alternate
			// between requesting and cancelling full view.
			if(mIsExpanded)
			{
				ChangeMode(Modes.FullCameraViewCancel);
			}
			else
			{
				ChangeMode(Modes.FullCameraView);
			}
			mIsExpanded = !mIsExpanded;
		}
		private bool ExpandedWindowCommandCanExecute()
		{
			return true;
		}

		public ICommand StartAnalyzingCommand { get; }
		private void StartAnalyzingCommandExecute()
		{
			WriteToLog("User input");
			ChangeMode(Modes.Analyzing);
		}
		private bool StartAnalyzingCommandCanExecute()
		{
			return true;
		}

		public ICommand DisplayRawImageToggleCommand { get; }
		private void DisplayRawImageToggleCommandExecute()
		{
			WriteToLog("User input");
			// Read only in ProcessImage, so the toggle shows on the next processed image.
			mDisplayRawImage = !mDisplayRawImage;
		}
		private bool DisplayRawImageToggleCommandCanExecute()
		{
			return true;
		}

		#endregion

		#region State Management

		/// <summary>
		/// Called before CurrentMode takes the new mode. For example, Waiting to Analyzing returns
		/// true, Waiting to Verified returns false, and Verified to Disposed returns true so the
		/// loop runs once more to send the final config and fire the disposed callback.
		/// </summary>
		private bool NeedToRestart(Modes? mode)
		{
			if(CurrentMode == Modes.Disposed)
			{
				return false;
			}

			if(ImagesStopped(CurrentMode))
			{
				if(ImagesStopped(mode))
				{
					return mode == Modes.Disposed;
				}
				return true;
			}
			return false;
		}

		private bool ImagesStopped(Modes? mode = null)
		{
			mode ??= CurrentMode;
			if(mode == Modes.Waiting || mode == Modes.Verified || mode == Modes.Disposed)
			{
				return true;
			}
			return false;
		}

		private Modes CurrentMode
		{
			get => mCurrentMode;
			// Every mode change refreshes the on-screen instructions.
			set
			{
				mCurrentMode = value;
				UpdateUserInstructions();
			}
		}

		public override string UserInstructions
		{
			get => mUserInstructions;
			protected set
			{
				// Every instruction is prefixed with the camera label and id, including one-shot
				// overrides.
				mUserInstructions = $"{GUIStrings.Camera} - {CameraId} - {value}";
				OnPropertyChanged(nameof(UserInstructions));
			}
		}

		private void UpdateUserInstructions()
		{
			if(mUserInstructionsOverride != null)
			{
				UserInstructions = mUserInstructionsOverride;
				mUserInstructionsOverride = null;
				return;
			}

			switch(CurrentMode)
			{
				case Modes.Analyzing:
					UserInstructions = GUIStrings.Analyzing + (ValidFinder != null ? " (" + GUIStrings.Valid + ")" : string.Empty);
					break;
				case Modes.AutoBrightness:
					UserInstructions = GUIStrings.ImageBrightness + ": " + GUIStrings.AutomaticAbbrev;
					break;
				case Modes.IncreasingBrightness:
					UserInstructions = GUIStrings.ImageBrightness + ": " + GUIStrings.Increasing;
					break;
				case Modes.DecreasingBrightness:
					UserInstructions = GUIStrings.ImageBrightness + ": " + GUIStrings.Decreasing;
					break;
				case Modes.ValidSearchStarting:
					UserInstructions = GUIStrings.Validating;
					break;
				case Modes.VerificationStarting:
					UserInstructions = GUIStrings.Verifying;
					break;
				case Modes.FullCameraView:
					UserInstructions = GUIStrings.CameraViewFull + ": " + GUIStrings.Requested;
					break;
				case Modes.FullCameraViewCancel:
					UserInstructions = GUIStrings.CameraViewFull + ": " + GUIStrings.Cancelled;
					break;
				case Modes.Verified:
					UserInstructions = GUIStrings.Verified;
					break;
				case Modes.Waiting:
					UserInstructions = GUIStrings.Waiting + (IsValid ? " (" + GUIStrings.Valid + ")" : string.Empty);
					break;
				case Modes.Disposed:
					UserInstructions = GUIStrings.Exit;
					break;
			}
		}
		#endregion

		#region CameraOperations

		private void ChangeMode(Modes mode)
		{
			// Commands arrive on the UI thread while image responses run on background tasks; both
			// paths take this lock.
			lock(mLockObject)
			{
				// Once disposed, every later mode request is ignored.
				if(CurrentMode == Modes.Disposed)
				{
					return;
				}

				switch(mode)
				{
					case Modes.AutoBrightness:
						StartAutoBrightness();
						break;
					case Modes.IncreasingBrightness:
						// Only the pending flag is set here. The new width reaches the device on
						// the loop's next TakeImage, and SendConfigData wraps it, so 768 + 16
						// becomes 0 and 0 - 16 becomes 768.
						mAlteredConfigData.ShutterWidth += SHUTTER_WIDTH_STEP;
						mPendingConfigDataAdjustment = true;
						break;
					case Modes.DecreasingBrightness:
						mAlteredConfigData.ShutterWidth -= SHUTTER_WIDTH_STEP;
						mPendingConfigDataAdjustment = true;
						break;
					case Modes.FullCameraView:
						// Widens the row and column window for the full camera view; shutter width
						// is left as it is.
						mAlteredConfigData.RowSize = 0x7D6;
						mAlteredConfigData.RowStartImageSpace = -0x7D6;
						mAlteredConfigData.ColumnStart = 0;
						mAlteredConfigData.ColumnSize = 0xAC0;
						mPendingConfigDataAdjustment = true;
						break;
					case Modes.FullCameraViewCancel:
						// Restores the row and column fields from mConfigOverride, leaving any
						// brightness change in place.
						mAlteredConfigData.RowStart = mConfigOverride.RowStart;
						mAlteredConfigData.RowSize = mConfigOverride.RowSize;
						mAlteredConfigData.ColumnStart = mConfigOverride.ColumnStart;
						mAlteredConfigData.ColumnSize = mConfigOverride.ColumnSize;
						mPendingConfigDataAdjustment = true;
						break;
					case Modes.ValidSearchStarting:
						// Starting a valid search drops any verification in progress, so only
						// mValidCallback can fire.
						mVerifiedCallback = null;
						break;
					case Modes.Disposed:
						// Sends a default-constructed config as the last write before the disposed
						// callback.
						mAlteredConfigData = new CameraChipConfigData();
						mPendingConfigDataAdjustment = true;
						break;
				}

				// The restart task waits on mLockObject, so it sees CurrentMode already set to the
				// new mode by the next line.
				if(NeedToRestart(mode))
				{
					ThreadHelper.BackgroundTaskWithDisplayHandler(ConditionLocations.CameraControllerRestart, mInfo, () => TakeImage());
				}

				CurrentMode = mode;
			}
		}

		/// <summary>
		/// Runs under mLockObject after every processed image, except when images are stopped or a
		/// config write is pending.
		/// </summary>
		private void DetermineNextStep(IFinder finder)
		{
			switch(CurrentMode)
			{
				case Modes.AutoBrightness:
						if(finder != null && finder.IsValid)
						{
							CurrentMode = Modes.Analyzing;
						}
						else
						{
							// Raises the shutter one step above the width of the image just seen.
							// Starting from a minimum of 16, the device is sent 32, 48 and so on
							// until the finder reports valid.
							mAlteredConfigData.ShutterWidth = mShutterWidthLower + SHUTTER_WIDTH_STEP;
							mPendingConfigDataAdjustment = true;
						}
					break;
				case Modes.DecreasingBrightness:
				case Modes.IncreasingBrightness:
				case Modes.FullCameraView:
				case Modes.FullCameraViewCancel:
					CurrentMode = Modes.Analyzing;
					break;
				// If the derived IsValid is false while ValidFinder is set, the mode stays
				// ValidSearchStarting and the search repeats on the next image.
				case Modes.ValidSearchStarting:
					if(IsValid)
					{
						CurrentMode = Modes.Analyzing;
					}
					else if(ValidFinder == null)
					{
						StartAutoBrightness();
						CurrentMode = Modes.AutoBrightness;
					}
					break;
			}

			// Details are logged only while a search or verification is waiting on a result.
			if(mValidCallback != null || mVerifiedCallback != null)
			{
				WriteToLog($"{finder?.LogInfo()} {SpecificLogInfo()}");
			}

			// The valid-search callback takes precedence. VerifyScan does not clear it, so
			// verification waits until any pending valid search has fired or been stopped.
			if(mValidCallback != null)
			{
				if(IsValid)
				{
					mValidCallback(CameraId);
					mValidCallback = null;
				}
			}
			else if(mVerifiedCallback != null)
			{
				if(IsValid)
				{
					mVerifyCount = 0;
				}
				else
				{
					mVerifyCount -= 1;
				}

				if(mVerifyCount == 0)
				{
					mVerifiedCallback(CameraId);
					mVerifiedCallback = null;
					// Verified stops the loop; the camera then waits for a new command.
					CurrentMode = IsValid ? Modes.Verified : Modes.Waiting;
				}
			}
		}

		protected virtual string SpecificLogInfo()
		{
			return string.Empty; //Override in derived classes
		}

		/// <summary>
		/// The shutter width always comes first, followed by the finder's own details; the caller
		/// joins them with commas.
		/// </summary>
		private List<string> GetDetailsForDisplay()
		{
			return new List<string>
			{
				$"{BRIGHTNESS_SYMBOL}{mAlteredConfigData.ShutterWidth}"
			};
		}

		private void StartAutoBrightness()
		{
			// Restarts the brightness ramp from the minimum width; DetermineNextStep then raises
			// it after each image that is not valid.
			mAlteredConfigData.ShutterWidth = mShutterWidthMin;
			mPendingConfigDataAdjustment = true;
		}

		#endregion

		#region ProcessImage

		/// <summary>
		/// Does one of three things: sends pending config, requests an image while the mode is
		/// running, or, once stopped in Disposed, reports disposal. In Waiting or Verified it does
		/// nothing, which ends the loop until NeedToRestart starts it again.
		/// </summary>
		private void TakeImage()
		{
			lock(mLockObject)
			{
				if(mPendingConfigDataAdjustment)
				{
					SendConfigData();
					return;
				}

				if(!ImagesStopped(CurrentMode))
				{
					mCamera.SendCommandToDevice(
						new TakeImageCommand(OnTakeImageCommandResponse));
					return;
				}

				if(CurrentMode == Modes.Disposed)
				{
					mDisposedCallback?.Invoke(CameraId);
				}
			}
		}

		private void OnTakeImageCommandResponse(CommandResults result, CalibrationImage calImage, Action<CommandResults> callback)
		{
			// Hands the result back to the command callback before the slower image processing is
			// queued.
			callback?.Invoke(result);

			ThreadHelper.BackgroundTaskWithDisplayHandler(
				ConditionLocations.CameraControllerTakeImageResponse,
				mInfo,
				() =>
				{
					lock(mLockObject)
					{
						// Skips an image taken while the loop was stopping, or one taken with a
						// config that is about to be replaced.
						if(!ImagesStopped() && !mPendingConfigDataAdjustment)
						{
							var finder = ProcessImage(calImage);
							var displayDetails = GetDetailsForDisplay();
							displayDetails.AddRange(finder?.DetailDisplays ?? new List<string>(0));
							Details = string.Join(",", displayDetails);
							DetermineNextStep(finder);
						}

						// Continues the loop. If processing set the pending flag, this sends the
						// config rather than requesting another image.
						TakeImage();
					}
				});
		}

		private void SendConfigData()
		{
			lock(mLockObject)
			{
				mPendingConfigDataAdjustment = false;
				// Wrapping keeps manual steps cycling instead of going out of range.
				if(mAlteredConfigData.ShutterWidth < 0)
				{
					mAlteredConfigData.ShutterWidth = SHUTTER_WIDTH_MAX;
				}
				else if(mAlteredConfigData.ShutterWidth > SHUTTER_WIDTH_MAX)
				{
					mAlteredConfigData.ShutterWidth = 0;
				}
				WriteToLog(mAlteredConfigData.LogInfo());
				mCamera.SendCommandToDevice(
					new SendCalDataCommand(
						mAlteredConfigData, OnSendCalDataCommandResponse));
			}
		}

		/// <summary>
		/// Whatever the write result, the loop continues with TakeImage.
		/// </summary>
		private void OnSendCalDataCommandResponse(CommandResults result)
		{
			ThreadHelper.BackgroundTaskWithDisplayHandler(
				ConditionLocations.CameraControllerSendCalDataResponse,
				mInfo,
				() =>
				{
					TakeImage();
				});
		}

		/// <summary>
		/// Holds the pixels last shown: either the debayered raw image or a copy of the finder's
		/// image.
		/// </summary>
		public int[] ImageData { get; private set; }

		public IFinder ValidFinder
		{
			get => mValidFinder;
			private set
			{
				mValidFinder = value;
				// IsValid depends on ValidFinder, so the instructions are refreshed whenever it
				// changes.
				UpdateUserInstructions(); //IsValid
			}
		}

		private IFinder ProcessImage(CalibrationImage calImage)
		{
			// Recorded before analysis so AutoBrightness can step from the width this image was
			// taken with.
			mShutterWidthLower = calImage.ShutterWidth;

			var finder = GetFinder(calImage);
			ValidFinder = finder != null && finder.IsValid ? finder : null;

			// Uses a compound OR so a derived request to resend config cannot clear an adjustment
			// already pending. Adjustments are allowed only while a valid search is waiting.
			mPendingConfigDataAdjustment |= SpecificImageProcessing(finder, mValidCallback != null);

			// Falls back to the raw debayered image when no finder was produced or the raw display
			// toggle is on.
			if(mDisplayRawImage || finder == null)
			{
				ImageData = new CalibrationImageDebayered(calImage).ImageData;
				LoadImageSource(ImageData, calImage.Resolution);
			}
			else
			{
				ImageData = finder.ImageData.ToArray();
				LoadImageSource(finder.ImageData, finder.Resolution);
			}

			return finder;
		}

		protected virtual bool SpecificImageProcessing(IFinder finder, bool adjustmentsAllowed)
		{
			return false;
		}

		/// <summary>
		/// The base rule: valid once the latest finder reported IsValid.
		/// </summary>
		public virtual bool IsValid
		{
			get { return ValidFinder != null; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns -1 if no camera executer is set.
		/// </summary>
		public int CameraId => mCamera?.DeviceId ?? -1;

		public void StartValidSearch(Action<int> validCallback)
		{
			mValidCallback = validCallback;
			ChangeMode(Modes.ValidSearchStarting);
		}

		public void VerifyScan(Action<int> verifiedCallback)
		{
			mVerifiedCallback = verifiedCallback;
			ChangeMode(Modes.VerificationStarting);
		}

		/// <summary>
		/// Only clears the callbacks; the image loop and the current mode are left running.
		/// </summary>
		public void StopScan()
		{
			mValidCallback = null;
			mVerifiedCallback = null;
		}

		#endregion
	}
}
