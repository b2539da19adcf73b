using System;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>A region of interest: the rectangle of a pocket in the drawer image, in pixels.</summary>
    [DataContract]
    public class WcfRoi
    {
        /// <summary>Pixels added on each side by <see cref="ExpandForVisibilityDevice"/>.</summary>
        private const int DEVICE_VISIBILITY_MARGIN = 10;

        [DataMember] public int ID { get; set; }
        [DataMember] public int X { get; set; }
        [DataMember] public int Y { get; set; }
        [DataMember] public int Width { get; set; }
        [DataMember] public int Height { get; set; }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Grows the rectangle by a margin on every side so its outline stays visible around the
        /// tool on the device's screen; the left and top edges stop at 0.
        /// </summary>
        public void ExpandForVisibilityDevice()
        {
            int left = Math.Max(0, X - DEVICE_VISIBILITY_MARGIN);
            int top = Math.Max(0, Y - DEVICE_VISIBILITY_MARGIN);
            Width = X + Width + DEVICE_VISIBILITY_MARGIN - left;
            Height = Y + Height + DEVICE_VISIBILITY_MARGIN - top;
            X = left;
            Y = top;
        }
    }
}
