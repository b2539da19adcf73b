using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// One pocket of a drawer's foam: where it is (location, drawer, the foam file's s-number and
    /// part number), the master tool it holds, the region of the drawer image it covers and its own
    /// detection tolerance (an offset of -10..10; null uses the device's).
    /// </summary>
    [DataContract]
    public class WcfPocket
    {
        [DataMember] public int ID { get; set; }
        [DataMember] public int? LocationID { get; set; }
        [DataMember] public int Drawer { get; set; }
        [DataMember] public int ROIID { get; set; }
        [DataMember] public int? FoamFileSNumber { get; set; }
        [DataMember] public string FoamFilePartNumber { get; set; }
        [DataMember] public int MasterToolID { get; set; }
        [DataMember] public int? Tolerance { get; set; }

        //---------------------------------------------------------------------------------------------
        /// <summary>The fields on one line, separated by semicolons.</summary>
        public string LogInfo()
        {
            return $"{nameof(ID)}: {ID}; {nameof(LocationID)}: {LocationID}; {nameof(Drawer)}: {Drawer}; {nameof(ROIID)}: {ROIID}; "
                 + $"{nameof(FoamFileSNumber)}: {FoamFileSNumber}; {nameof(FoamFilePartNumber)}: {FoamFilePartNumber}; "
                 + $"{nameof(MasterToolID)}: {MasterToolID}; {nameof(Tolerance)}: {Tolerance}";
        }
    }
}
