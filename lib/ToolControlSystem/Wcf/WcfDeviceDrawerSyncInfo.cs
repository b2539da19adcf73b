using System.Collections.Generic;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One drawer of a device: its pockets with their ROIs and the pallet relations between them.
    /// Sent to the service, which answers with the same pockets carrying the service's ids.
    /// </summary>
    [DataContract]
    public class WcfDeviceDrawerSyncInfo
    {
        [DataMember] public List<WcfPocketSyncData> PocketInfo { get; set; }
        [DataMember] public List<WcfPallet> PalletInfo { get; set; }
    }
}
