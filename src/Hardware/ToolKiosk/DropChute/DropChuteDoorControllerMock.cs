/*
 * Simulates the drop chute door. Each open or close waits five seconds on a background task, then
 * reports Success, or a motor timeout if ErrorOnOpen or ErrorOnClose is set.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common;

namespace ToolControlDevice.Hardware.ToolKiosk.DropChute
{
	public class DropChuteDoorControllerMock : IDropChuteDoors
	{
		public bool ErrorOnOpen { get; set; }
		public bool ErrorOnClose { get; set; }
		
		private static readonly object mLockObject = new object();
				
		public void OpenChute(Action<ToolControlSystem.ConditionInfo> finishedCallback)
		{			
			ExecuteDummyCommand(finishedCallback, ErrorOnOpen);
		}

		public void CloseChute(Action<ToolControlSystem.ConditionInfo> finishedCallback)
		{
			ExecuteDummyCommand(finishedCallback, ErrorOnClose);			
		}

		private void ExecuteDummyCommand(Action<ToolControlSystem.ConditionInfo> finishedCallback, bool reportError = false)
		{
			Task.Run(() =>
			{
				// The static lock serializes simulated commands across all instances, so
				// overlapping calls finish one after another instead of being rejected as busy.
				lock (mLockObject)
				{
					Thread.Sleep(5000);
					finishedCallback?.Invoke(new ToolControlSystem.ConditionInfo(reportError ?
					ToolControlSystem.Enums.ConditionCodes.ErrorDropChuteDoorMotorTimeout : 
					ToolControlSystem.Enums.ConditionCodes.Success, 
					ToolControlSystem.Enums.ConditionLocations.DropChuteControllerMock, null));
				}
			});
		}
			
		public void Dispose()
		{

		}
	}
}
