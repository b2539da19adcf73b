namespace ToolControlDevice.Hardware.RfidReaders.ThingMagicReader
{
	/// <summary>
	/// Used in the dynamic read power Adjustment routine to determine which ports to adjust
	/// PlacementAutoTarget - default usecase - will adjust power for both antenna ports individually
	/// Antenna1 - tune for Antenna 1 and immediately return (legacy support of Amplion TMR FW Stable Version 01.31.06.0100 & Earlier
	/// Antenna2 - tune for Antenna 2 and immediately return
	/// </summary>
	public enum RfidAntennaTargetSettings
	{	
		//Ordering is used for mapping 
		AutoTargetAll = 0,
		Antenna1 = 1,
		Antenna2 = 2
	}
}
