using System;
using ToolControlHardware.Communication.Commands;

namespace ToolControlDevice.Hardware.BatteryControlBoard
{
	public class HardwareInterface : AbstractSerialPortHardware
	{
		private const byte BATTERY_CONTROL_SERIAL_START_BYTE = 0xAA;
		private const byte BATTERY_CONTROL_SERIAL_STOP_BYTE = 0x55;
		private const byte BATTERY_CONTROL_HEADER_SIZE = 1;
		private const byte BATTERY_CONTROL_FOOTER_SIZE = 2;
		private const int MINIMUM_PACKET_SIZE = 9;   //polled status packets have minimum packet size of hdr[1]+packet_length[4]+command[2]+sum[1]+ '0x55'ender[1] (not a crc)

		public HardwareInterface(string portName) : base(57600, portName, "BatteryControlBoard", ToolControlSystem.Enums.ConditionLocations.BatteryControlHW)
		{
		}
		public override void CommandSend(HardwareCommands command, byte[] data)
		{
			byte[] encodedData = EE_CommandWrapper.CreateEECommand(command, data);

			byte[] p = new byte[BATTERY_CONTROL_HEADER_SIZE + encodedData.Length + BATTERY_CONTROL_FOOTER_SIZE];
			int i = 0;

			p[i++] = BATTERY_CONTROL_SERIAL_START_BYTE;
			Array.Copy(encodedData, 0, p, i, encodedData.Length);   //Plaintext command and data
			i += encodedData.Length;
			p[i++] = CalculateInternalPacketChecksum(encodedData);  //Checksum
			p[i++] = BATTERY_CONTROL_SERIAL_STOP_BYTE;
			base.CommandSend(command, p);
		}
		private byte CalculateInternalPacketChecksum(byte[] packet)
		{
			int sum = 0;

			for (int i = 0; i < packet.Length; i++)
				sum += packet[i];
			return (byte)(sum & 0x00ff);
		}
		protected override void SearchCircularBufferForValidPackets()
		{
			int startIndex = ((mPutIndex - mBufferedBytes) - 1) & CBUFF_INDEX_MASK;   //Includes waiting packet too

			if (mBufferedBytes >= MINIMUM_PACKET_SIZE)
			{
				while (mGetIndex != mPutIndex)   //Start Scanning at oldest
				{
					if (mReadBuffer[mGetIndex] == BATTERY_CONTROL_SERIAL_STOP_BYTE)
					{
						int checkSumIndex = (mGetIndex - 1) & CBUFF_INDEX_MASK;
						byte packetSum = mReadBuffer[checkSumIndex];

						checkSumIndex = (checkSumIndex - 1) & CBUFF_INDEX_MASK;
						int calcSum = 0;
						int checkSumCounter = 2;
						while (checkSumIndex != startIndex)
						{
							checkSumCounter++;

							if (mReadBuffer[checkSumIndex] == BATTERY_CONTROL_SERIAL_START_BYTE)
							{
								//check to see if byte position indicators are in range
								if (checkSumCounter >= (MINIMUM_PACKET_SIZE))
								{
									if ((calcSum & 0xff) == packetSum)
									{
										//Packet header is valid, see if there are enough bytes to make up the entire packet
										int length = BytesToInt((byte)mReadBuffer[(checkSumIndex + 5 + 1) & CBUFF_INDEX_MASK], (byte)mReadBuffer[(checkSumIndex + 5) & CBUFF_INDEX_MASK],
																							(byte)mReadBuffer[(checkSumIndex + 3 + 1) & CBUFF_INDEX_MASK], (byte)mReadBuffer[(checkSumIndex + 3) & CBUFF_INDEX_MASK]);

										if (length == ((mGetIndex - checkSumIndex + 1) & CBUFF_INDEX_MASK) - MINIMUM_PACKET_SIZE)
										{
											//There is a fully received packet start point checksum verified packet

											int command = BytesToInt(0, 0,
											(byte)mReadBuffer[(checkSumIndex + 2) & CBUFF_INDEX_MASK],
											(byte)mReadBuffer[(checkSumIndex + 1) & CBUFF_INDEX_MASK]);

											byte[] pData = new byte[length];

											if (length > 0)
											{
												int getIndex = (checkSumIndex + BATTERY_CONTROL_HEADER_SIZE + 2 + 4) & CBUFF_INDEX_MASK;

												int putIndex = (mGetIndex - BATTERY_CONTROL_FOOTER_SIZE) & CBUFF_INDEX_MASK;

												int offset = 0;

												if (getIndex > putIndex)
												{
													Array.Copy(mReadBuffer, getIndex, pData, offset, CIRCULAR_BUFFER_SIZE - getIndex);
													offset = CIRCULAR_BUFFER_SIZE - getIndex;
													getIndex = 0;
													length -= offset;
												}

												Array.Copy(mReadBuffer, getIndex, pData, offset, length);
											}

											mBufferedBytes = ((mPutIndex - 1) - mGetIndex) & CBUFF_INDEX_MASK;

											startIndex = mGetIndex;  //set current good packet as start point for next search

											BroadCastReceivedPacket((HardwareCommands)command, pData);
											break;
										}
									}
								}
							}
							calcSum += mReadBuffer[checkSumIndex];
							checkSumIndex = (checkSumIndex - 1) & CBUFF_INDEX_MASK;
						}
					}

					mGetIndex = (mGetIndex + 1) & CBUFF_INDEX_MASK;
				}
			}
			else
				mGetIndex = mPutIndex;
		}
		private int BytesToInt(byte high, byte highmed, byte medlow, byte low)   //Little endian
		{   //Far more readable (and maintainable) than awful shifts and combinations
			return (low + (medlow * 256) + (highmed * 65536) + (high * 16777216));
		}
	}
}
