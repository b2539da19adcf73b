using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlOperations.FoamFiles;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Shared.Devices
{
    /// <summary>
    /// Shows the foam files about to be put into drawers of a device (each drawer's foam layout as
    /// an image, with the name and size its header gives) and asks the user to accept them. Accept
    /// calls the callback with true; Cancel, the display clearing its overlays or a logout with
    /// false. The callback is called once.
    /// </summary>
    public class FoamFileConfirmVM : DialogOverlayVM
    {
        //---------------------------------------------------------------------------------------------
        /// <param name="deviceLocation">The device the foam files are for; its name heads the question.</param>
        /// <param name="foamFiles">Per drawer: the drawer number, the foam layout image and the foam file's header.</param>
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="callback">Receives whether the user accepted the foam files.</param>
        public FoamFileConfirmVM(WcfLocation deviceLocation, List<(int Drawer, ImageSource Image, FoamFileInfo Header)> foamFiles,
            IDisplayManagerInfo info, Action<bool> callback)
            : base(BuildMessage(deviceLocation, foamFiles), info, callback, GUIStrings.Accept, GUIStrings.Cancel)
        {
            FoamFiles = (foamFiles ?? new List<(int, ImageSource, FoamFileInfo)>())
                .Select(f => new FoamFileConfirmItem(f.Drawer, f.Image, f.Header))
                .ToList();
        }

        /// <summary>The foam files asked about, in the order given.</summary>
        public List<FoamFileConfirmItem> FoamFiles { get; }

        //---------------------------------------------------------------------------------------------
        private static string BuildMessage(WcfLocation deviceLocation, List<(int Drawer, ImageSource Image, FoamFileInfo Header)> foamFiles)
        {
            string drawers = string.Join(", ", (foamFiles ?? new List<(int, ImageSource, FoamFileInfo)>()).Select(f => f.Drawer));
            string heading = string.IsNullOrEmpty(deviceLocation?.Name) ? string.Empty : deviceLocation.Name + "\n";
            return $"{heading}{GUIStrings.Confirm}: {GUIStrings.New} {GUIStrings.FoamFile} ({GUIStrings.Drawer} {drawers})";
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>One drawer's foam file as the confirmation shows it.</summary>
        public class FoamFileConfirmItem
        {
            public FoamFileConfirmItem(int drawer, ImageSource image, FoamFileInfo header)
            {
                Drawer = drawer;
                Image = image;
                Header = header;
            }

            public int Drawer { get; }

            /// <summary>The foam layout; null shows no picture.</summary>
            public ImageSource Image { get; }

            public FoamFileInfo Header { get; }

            /// <summary>"Drawer 3: NAME (600 x 400)"; the drawer the file itself names is added when it is another one.</summary>
            public string Description
            {
                get
                {
                    if (Header == null)
                    {
                        return $"{GUIStrings.Drawer} {Drawer}";
                    }
                    string otherDrawer = Header.DrawerNumber == Drawer ? string.Empty : $" [{GUIStrings.FoamFile}: {GUIStrings.Drawer} {Header.DrawerNumber}]";
                    return $"{GUIStrings.Drawer} {Drawer}: {Header.Name} ({Header.Width} x {Header.Height}){otherDrawer}";
                }
            }
        }
    }
}
