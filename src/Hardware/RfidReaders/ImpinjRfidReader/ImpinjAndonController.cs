using System;
using Common;
using ToolControlDevice.Hardware.Interfaces;

namespace ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader
{
    /// <summary>
    /// The portal's andon light tower, wired to general-purpose outputs of the Impinj reader:
    /// green on output 1, red on output 2. Disposing turns both lights off; the reader itself
    /// belongs to the tag reader interface.
    /// </summary>
    public class ImpinjAndonController : IPortalAndonController
    {
        public const int GREEN_LIGHT_GPO_PORT = 1;
        public const int RED_LIGHT_GPO_PORT = 2;

        private ITagReader mReader;

        public ImpinjAndonController(ITagReader reader)
        {
            mReader = reader ?? throw new ArgumentNullException(nameof(reader));
        }

        //-----------------------------------------------------------------------------------------
        public void SetAndonLightState(bool greenIsOn, bool redIsOn)
        {
            var reader = mReader;
            if (reader == null)
            {
                Log.Write(Log.Type.Warning, "Andon controller disposed, light state not set");
                return;
            }
            reader.SetGpOutput(GREEN_LIGHT_GPO_PORT, greenIsOn);
            reader.SetGpOutput(RED_LIGHT_GPO_PORT, redIsOn);
        }

        //-----------------------------------------------------------------------------------------
        public void Dispose()
        {
            try
            {
                SetAndonLightState(false, false);
            }
            catch (Exception ex)
            {
                Log.Write(ex.Message);
            }
            mReader = null;
        }
    }
}
