using System;
using System.IO.Ports;
using System.Threading;
using Common;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlHardware.Communication.Commands;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware
{
    // working differently than most other hardware primarily in how serial port data is handled and buffered

    public abstract class AbstractSerialPortHardware : IHardwareInterface, IDisposable
    {
        private SerialPort mSerialPort;
        protected const int CIRCULAR_BUFFER_SIZE = 512;
        /// <summary>
        /// Works as a wrap mask only because the size is a power of two; with 512 the mask is 511,
        /// so put index 500 plus 20 bytes wraps to 8.
        /// </summary>
        protected const int CBUFF_INDEX_MASK = CIRCULAR_BUFFER_SIZE - 1;
        protected readonly byte[] mReadBuffer = new byte[CIRCULAR_BUFFER_SIZE];
        protected int mBufferedBytes = 0, mPutIndex = 0, mGetIndex = 0;
        protected string mHardwareName;                   // shouldn't really need this, but it is wise to include it

        public event Action<HardwareCommands, byte[]> MessageReceived;
        public event Action<object, bool> ConnectionChangedEvent;

        //****
        //* constructor/destructor
        //****
        protected AbstractSerialPortHardware(int baudRate, string portName, string hardwareName , ConditionLocations initLocation)
        {
            mHardwareName = hardwareName;
            SerialPortInit(baudRate, portName, initLocation);
        }

        public void Dispose()
        {
            if(mSerialPort != null)
            {
                mSerialPort.DataReceived -= OnDataReceived;
                mSerialPort.Close();
                mSerialPort = null;
            }
        }

        // need to overide mecause we are not just sending a buffer back, need to add other stuff
        public virtual void CommandSend(HardwareCommands command, byte[] data)
        {
            try
            {
                mSerialPort.Write(data, 0, data.Length);
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
        }

        //****
        //* private functions
        //****
        private void SerialPortInit(int baudRate, string portName, ConditionLocations initLocation)
        {
            mSerialPort = new SerialPort(portName)
            {
                ReceivedBytesThreshold = 1,
                StopBits = StopBits.One,
                Parity = Parity.None,
                BaudRate = baudRate,
                DataBits = 8,
            };
            // A port object that was just constructed is not expected to report open; this branch
            // only runs if it does.
            if (mSerialPort.IsOpen)                   // tried and failed to just close the port and reopaen it so just close it and wait for it to go away
            {
                Log.Write(mHardwareName + ": Serial port already open, closing and waiting for dispose");
                mSerialPort.Close();

                // have to be inside this if, because the open fiunction clears the port from thinking its open, so need to pre-compare
                // waq for 1 second to see if it gets disposed, if not then open the port like normal because we didn't get a dispose call back
                //  we know it was supposed to. This is kind of a hack because there is no apparent way to query the port
                //  to see if its been disposed or not.
                for (int tryCount = 4; mSerialPort.IsOpen && tryCount > 0; tryCount--)
                {
                    Thread.Sleep(250);
                }

                if (mSerialPort.IsOpen)
                {
                    Log.Write(mHardwareName + ": Serial port still open after sleeping, giving up");
                    // Initialization fails rather than opening a port that still reports open.
                    throw new ToolControlException(new ConditionInfo(ConditionCodes.SerialPortInitError, initLocation, "port exists but already open"));     
                }
                else
                {
                    Log.Write(mHardwareName + ": Successfully closed already open serial port");
                }
            }

            //** register the receiver callback
            mSerialPort.DataReceived += OnDataReceived;
            // The handler is attached before Open so bytes arriving right after opening are not
            // missed.
            mSerialPort.Open();
        }

        // polling callback function called when serial port receives data
        // it is the job of this function to buffer, not rely upon the serial port buffer, as collisions can still occur
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                int bytesToRead = mSerialPort.BytesToRead;
                // One callback never takes more than a whole buffer; any excess stays in the port
                // for a later callback.
                if (bytesToRead > CIRCULAR_BUFFER_SIZE)
                    bytesToRead = CIRCULAR_BUFFER_SIZE;

                int storedBytes = 0;

                // Splits a read that would run past the end into a read up to the end, then a read
                // from index 0; with put index 500 and 20 bytes, 12 go to 500..511 and 8 go to
                // 0..7.
                while (mPutIndex + bytesToRead > CIRCULAR_BUFFER_SIZE)
                {
                    int readCount = 0;
                    try
                    {
                        readCount = mSerialPort.Read(mReadBuffer, mPutIndex, CIRCULAR_BUFFER_SIZE - mPutIndex);
                    }
                    catch (Exception e0)
                    {
                        Log.Write(Log.Type.ERROR,$"Failed trying to read {mHardwareName} serial port to end of read buffer: {e0}");
                    }
                    // The count and index are adjusted by the bytes actually read; if nothing was
                    // read, the rest is left in the port.
                    if (readCount == 0)
                        bytesToRead = 0;
                    bytesToRead -= readCount; // adjust bytes to read and wrap put index so the we can have 2 reads to fit the data
                    mPutIndex = (mPutIndex + readCount) & CBUFF_INDEX_MASK;
                    storedBytes += readCount;
                }

                int lastCount = 0;
                try
                {
                    lastCount = mSerialPort.Read(mReadBuffer, mPutIndex, bytesToRead);
                }
                catch (Exception e1)
                {
                    Log.Write(Log.Type.ERROR, $"{mHardwareName}: Failed trying to read serial buffer: size {bytesToRead} putIndex {mPutIndex} : {e1}");
                }
                // rotate the circular put buffer pointer
                mPutIndex = (mPutIndex + lastCount) & CBUFF_INDEX_MASK;
                storedBytes += lastCount;

                // The count is capped at the buffer size, so when unread data is overwritten the
                // oldest bytes are lost and only 512 count as buffered.
                mBufferedBytes += storedBytes;
                if (mBufferedBytes > CIRCULAR_BUFFER_SIZE)
                    mBufferedBytes = CIRCULAR_BUFFER_SIZE;

                // Runs on the serial port's event thread after every receive, so packet parsing
                // sees the newly stored bytes.
                SearchCircularBufferForValidPackets();
            }
            catch (Exception exception)
            {
                Log.Write(exception);
            }
        }
        protected abstract void SearchCircularBufferForValidPackets();
        protected void BroadCastReceivedPacket(HardwareCommands command, byte[] payload)
        {
            MessageReceived?.Invoke(command, payload);
        }
    }
}
