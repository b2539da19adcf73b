using System;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// The state of one drawer's training (camera regions, pocket signatures) and whether its last
    /// scan was bad, and since when (UTC).
    /// </summary>
    [DataContract]
    public class WcfDrawerData
    {
        [DataMember] public int DrawerNumber { get; set; }
        [DataMember] public bool ValidCameraTraining { get; set; }
        [DataMember] public bool ValidSignatureTraining { get; set; }
        [DataMember] public bool BadScan { get; set; }
        [DataMember] public DateTime? BadScanDateTime { get; set; }

        //---------------------------------------------------------------------------------------------
        /// <summary>A drawer with nothing trained and a good scan.</summary>
        public WcfDrawerData(int drawerNumber)
        {
            DrawerNumber = drawerNumber;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The cameras have the drawer's regions; the signatures are blank until the signatures are
        /// trained again.
        /// </summary>
        public void CameraTrainingCompleted()
        {
            ValidCameraTraining = true;
            ValidSignatureTraining = false;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Every pocket of the drawer has a trained signature.</summary>
        public void FullSignatureTrainingCompleted()
        {
            ValidSignatureTraining = true;
        }

        //---------------------------------------------------------------------------------------------
        public string LogInfo()
        {
            return $"Drawer {DrawerNumber}: {nameof(ValidCameraTraining)} {ValidCameraTraining}; {nameof(ValidSignatureTraining)} {ValidSignatureTraining}; "
                 + $"{nameof(BadScan)} {BadScan}; {nameof(BadScanDateTime)} {BadScanDateTime:o}";
        }
    }
}
