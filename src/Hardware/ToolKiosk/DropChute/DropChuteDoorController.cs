/*
 * Drives the drop chute door motor: opening is Forward(100) and closing is Reverse(100).
 * ExecuteCommand reserves a single pending-callback slot under a static lock, then, on a
 * background task, builds and initializes a motor controller and runs the action. Completion is
 * reported through the callback given to Init, which takes and clears the stored callback under
 * the lock and invokes it on another task, so only one command is outstanding at a time. The
 * constructor that passes detection is cached in mHardwareCtor until Dispose clears it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Common;
using ToolControlDevice.Hardware.DropChute;
using ToolControlDevice.Hardware.DropChute.Actuonix;
using ToolControlDevice.Hardware.DropChute.Pololu;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.ToolKiosk.DropChute
{
	public class DropChuteDoorController : IDropChuteDoors
	{
		public const double ACTUONIX_ACCURACY = 2.5;
		
		/// <summary>
		/// Static, so the lock is shared by every instance of this class, while the callback slot
		/// is per instance.
		/// </summary>
		private static readonly object mLockObject = new object();		
		private Func<IMotorController> mHardwareCtor;
		/// <summary>
		/// Non-null while a command is pending; ExecuteCommand rejects new commands until this is
		/// cleared.
		/// </summary>
		private Action<ConditionInfo> mFinishedCallback;
		
		public void OpenChute(Action<ConditionInfo> finishedCallback)
		{
			Log.Write("Opening drop chute");
			
			ExecuteCommand(controller => controller.Forward(100u), finishedCallback);
		}

		public void CloseChute(Action<ConditionInfo> finishedCallback)
		{
			Log.Write("Closing drop chute");

			ExecuteCommand(controller => controller.Reverse(100u), finishedCallback);
		}
				
		private IMotorController GetInitializedController()
		{
			var detectMsg = new StringBuilder();
			IMotorController controller = null;
			
			int deviceCnt = 0;
			// Writes the outer controller and deviceCnt as side effects, which the detection loop
			// then inspects.
			Func<Func<IMotorController>, IMotorController> ConstructInitOnly = hardwareCtor =>
			{
				controller = hardwareCtor();
				deviceCnt = controller.Init((success) =>
				{
					Action<ConditionInfo> callback;
					
					lock (mLockObject)
					{
						// Get a hold of the callback (and clear it)
						// while we have the lock to make sure
						// the next command issued doesn't get stepped on
						callback = mFinishedCallback;
						mFinishedCallback = null;
					}

					Task.Run(() =>
					{
						callback?.Invoke(new ConditionInfo(success ? ConditionCodes.Success : ConditionCodes.ErrorDropChuteDoorMotorTimeout, ConditionLocations.DropChuteController));
					});
				});
				
				return controller;
			};
			
			// Start using whatever the last class constructor worked to
			// instead of taking the time re-detecting the right one			
			if (mHardwareCtor != null)
			{
				// A cached constructor is used without rechecking the device count.
				ConstructInitOnly(mHardwareCtor);
			}
			else
			{
				var constructors = new List<Func<IMotorController>>
				{
					() => new MultiControllerControl(ACTUONIX_ACCURACY),
					() => new G218V15()
				};

				// Candidates are tried in order, and one is accepted only when Init reports
				// exactly two devices. For example, a count of 1 logs "incorrect number", disposes
				// that controller and moves to the next candidate.
				foreach (var ctor in constructors)
				{
					try
					{
						ConstructInitOnly(ctor);
						if (deviceCnt == 2)
						{
							Log.Write($"Detected {controller.GetType()} hardware");
							mHardwareCtor = ctor;
							break;
						}
					}
					catch
					{
						// ignored
					}
					
					if (deviceCnt == 0)
						detectMsg.AppendLine($"Failed to detect {controller?.GetType()}");
					else
						detectMsg.AppendLine($"Detected incorrect number of {controller?.GetType()} devices: {deviceCnt}");
					
					controller?.Dispose();
					controller = null;
				}
			}
			
			// Still null only when no candidate was accepted; the collected detection messages go
			// into both the log and the exception.
			if (controller == null)
			{
				Log.Write(Log.Type.Error, detectMsg.ToString());
				throw new ToolControlException(new ConditionInfo(ConditionCodes.ErrorWrongDropChuteType, ConditionLocations.DropChuteController, detectMsg.ToString()));
			}

			return controller;
		}
		
		private void ExecuteCommand(Action<IMotorController> motorAction, Action<ConditionInfo> finishedCallback)
		{					
			lock (mLockObject)
			{
				// A busy result is delivered on a separate task, so the caller's callback never
				// runs while this lock is held.
				if (mFinishedCallback != null)
				{
					Log.Write("Drop chute busy ... command failed");
					Task.Run(() =>
					{
						finishedCallback?.Invoke(new ConditionInfo(ConditionCodes.ErrorHardwareLocationBusy, ConditionLocations.DropChuteControllerExecuteCommand));
					});
					
					return;
				}

				mFinishedCallback = finishedCallback;
			}

			Task.Run(() =>
			{
				// Holding the lock through construction and the motor action makes the Init
				// callback wait until the action has returned.
				lock (mLockObject)
				{
					try
					{
						using (var controller = GetInitializedController())
						{
							motorAction(controller);
						}
					}
					catch (ToolControlException tce)
					{
						// The slot is cleared on failure so the next command is accepted, and the
						// error is reported directly instead of through Init.
						mFinishedCallback = null;
						finishedCallback?.Invoke(tce.Condition);
					}					
					catch (Exception e)
					{
						Log.Write(e);
						mFinishedCallback = null;
						finishedCallback?.Invoke(new ConditionInfo(ConditionCodes.ErrorUnexpected, ConditionLocations.DropChuteControllerExecuteCommand, e.Message));
					}
				}
			});
		}
		
		/// <summary>
		/// Only forgets the cached constructor, so the next command runs hardware detection again.
		/// </summary>
		public void Dispose()
		{
			mHardwareCtor = null;
		}
	}
}
