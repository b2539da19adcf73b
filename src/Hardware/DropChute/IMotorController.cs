using System;

namespace ToolControlDevice.Hardware.DropChute
{
	public interface IMotorController : IDisposable
	{
		int Init(Action<bool> commandFinishedCallback);
		void Forward(uint percentOfMaxSpeed = 100);
		void Reverse(uint percentOfMaxSpeed = 100);
		void Stop();
	}
}
