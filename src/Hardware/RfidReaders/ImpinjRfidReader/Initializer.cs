using System;
using System.Threading;
using Common;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Portal;
using ToolControlSystem;
using ToolControlSystem.Enums;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.RfidReaders.ImpinjRfidReader
{
    /// <summary>
    /// Brings up the portal's Impinj reader on the network: connects (a few tries), applies the
    /// stored antenna settings, sets the scan time, and gives the portal layer the reader as its
    /// tag reader and the reader's outputs as its andon lights. A reader that does not answer
    /// leaves both interfaces null and reports HardwareCommFailure.
    /// </summary>
    public class Initializer : IHardwareInitializer
    {
        private const int CONNECT_ATTEMPTS = 3;
        private const int CONNECT_RETRY_DELAY_MSEC = 2000;

        private readonly IPortalHAL mHal;
        private readonly int mReadTimeMilliSecs;
        private readonly string mConfigString;
        private readonly string mIpAddress;

        public event Action<string> StatusUpdated;

        public Initializer(IPortalHAL hal, int readTimeMilliSecs, string configString, string ipAddress)
        {
            mHal = hal;
            mReadTimeMilliSecs = readTimeMilliSecs;
            mConfigString = configString;
            mIpAddress = ipAddress;
        }

        //-----------------------------------------------------------------------------------------
        public void Start(Action<ConditionInfo> callback)
        {
            StatusUpdated?.Invoke(LocalizedText.GUIStrings.RfidReader + ": " + mIpAddress);
            ImpinjTagReader reader = null;
            try
            {
                reader = new ImpinjTagReader(mIpAddress);
                var connected = ConditionCodes.HardwareCommFailure;
                for (int attempt = 1; attempt <= CONNECT_ATTEMPTS && connected != ConditionCodes.Success; attempt++)
                {
                    if (attempt > 1)
                        Thread.Sleep(CONNECT_RETRY_DELAY_MSEC);
                    connected = reader.Connect(attempt == 1);
                }

                if (connected != ConditionCodes.Success)
                {
                    reader.Dispose();
                    callback?.Invoke(new ConditionInfo(ConditionCodes.HardwareCommFailure, ConditionLocations.PortalDevice, $"Impinj reader at {mIpAddress} not connected"));
                    return;
                }

                reader.SetConfiguration(mConfigString);
                if (mReadTimeMilliSecs > 0)
                    reader.MilliSecsToScan = mReadTimeMilliSecs;
                Log.Write(reader.GetReaderInfo());

                mHal.TagReaderInterface = reader;
                mHal.AndonInterface = new ImpinjAndonController(reader);
                mHal.AndonInterface.SetAndonLightState(false, false);
                callback?.Invoke(new ConditionInfo(ConditionCodes.Success, ConditionLocations.PortalDevice, null));
            }
            catch (Exception ex)
            {
                Log.Write(ex);
                reader?.Dispose();
                mHal.TagReaderInterface = null;
                mHal.AndonInterface = null;
                callback?.Invoke(new ConditionInfo(ConditionCodes.InitializationFailed, ConditionLocations.PortalDevice, ex.Message));
            }
        }
    }
}
