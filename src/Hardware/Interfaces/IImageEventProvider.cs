using System;

namespace ToolControlDevice.Hardware.Interfaces
{
	//Array of settings bytes to send to the Master TCD for each Camera 
	/*
		256 by 376 image   (Offset ofn input image, assumes 504 by 376 native resolution)

		//Level 8 is maximum zoom; level 0 is minimum zoom
		__u8[0] : 0
		__u8[1] : area offset x [3:0], zoom level [7:4]
		__u8[2] : area offset y [7:0]
		__u8[3] : area width [7:0]
		__u8[4] : area length [7:0]
		__u8[5] : 0
	*/
	public interface IImageEventProvider
	{
		event Action<int,byte[]> ImagePieceReceivedEvent;  //Raw Event Feed
		event Action<int> ImageSetCompleteEvent;
	}
}
