using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlGUI.OpticalToolBox;
using ToolControlGUI.Shared;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// Shows where tools are in a drawer: the drawer's trained image with the pockets (regions)
    /// of the tools marked, a prompt, and the buttons of the caller (e.g. Yes / No). The caller
    /// closes it through its buttons or by cancelling it.
    /// </summary>
    public class ToolLocatorVM : AbstractStandardDeviceOverlayVM
    {
        private readonly string mSerialNumber;
        private object mDrawerImage;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="rois">The regions of the pockets marked.</param>
        /// <param name="drawerNumber">The drawer shown.</param>
        /// <param name="serialNumber">The device's serial number (its trained images are named by it).</param>
        /// <param name="userPrompt">The text at the top.</param>
        /// <param name="cancelEnabled">Whether the user may close the overlay with Cancel.</param>
        /// <param name="highlightRois">Whether the regions are marked on the image.</param>
        /// <param name="toolDetails">A line about the tools marked; null for none.</param>
        /// <param name="userFunctions">The caller's buttons; null for none.</param>
        public ToolLocatorVM(IDisplayManagerInfo info, List<WcfRoi> rois, int drawerNumber, string serialNumber, string userPrompt,
            bool cancelEnabled, bool highlightRois, string toolDetails = null, List<IGenericUserFunction> userFunctions = null)
            : base(userPrompt, info)
        {
            Rois = rois?.ToList() ?? new List<WcfRoi>();
            DrawerNumber = drawerNumber;
            mSerialNumber = serialNumber;
            CancelEnabled = cancelEnabled;
            HighlightRois = highlightRois;
            ToolDetails = toolDetails ?? string.Empty;
            UserFunctions = userFunctions ?? new List<IGenericUserFunction>();
            UserMessage = string.IsNullOrWhiteSpace(toolDetails) ? userPrompt : $"{userPrompt} {toolDetails}";
        }

        /// <summary>What the overlay tells the user (the prompt, with the tool details): shown and spoken.</summary>
        public string UserMessage { get; }

        /// <summary>The regions marked.</summary>
        public IReadOnlyList<WcfRoi> Rois { get; }

        public int DrawerNumber { get; }

        public bool CancelEnabled { get; }

        public bool HighlightRois { get; }

        public string ToolDetails { get; }

        /// <summary>The caller's buttons.</summary>
        public IReadOnlyList<IGenericUserFunction> UserFunctions { get; }

        /// <summary>The drawer's trained image (an ImageSource), once read; null without one.</summary>
        public object DrawerImage
        {
            get => mDrawerImage;
            private set
            {
                mDrawerImage = value;
                OnPropertyChanged(nameof(DrawerImage));
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads the drawer's trained image, then shows the overlay.</summary>
        public override void Activate()
        {
            Log.Write($"Locating {Rois.Count} regions in drawer {DrawerNumber}: {string.Join(", ", Rois.Select(r => r.ID))}");
            DrawerImage = new TrainedDrawerImageGetter(DrawerNumber, mSerialNumber).ImageSource;
            base.Activate();
        }

        //---------------------------------------------------------------------------------------------
        protected override bool CancelCommandCanExecute()
        {
            return CancelEnabled;
        }
    }
}
