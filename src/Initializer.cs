/*
 * Runs the base device initialization and wraps its results in a new Mediator.
 */
using System.Threading;
using ToolControlSystem.Enums;

namespace ToolControlDevice
{
    public class Initializer : AbstractDeviceInitializer
    {
        public Mediator GetMediator(DeviceHardwareTypes expectedHardware, bool isReinit, Mutex mutex = null)
        {
            // The optional mutex is passed straight to Initialize.
            var initializationResults = Initialize(expectedHardware, isReinit, mutex);
            return new Mediator(initializationResults);
        }
    }
}
