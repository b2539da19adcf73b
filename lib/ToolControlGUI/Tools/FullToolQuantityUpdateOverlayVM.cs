using System;
using System.Globalization;
using Common;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Tools
{
    /// <summary>
    /// Changes the full quantity of a tool (e.g. a consumable restocked): the overlay shows itself
    /// when made, with the tool's quantity to edit; Finish saves the new quantity.
    /// </summary>
    public class FullToolQuantityUpdateOverlayVM : AbstractStandardDeviceOverlayVM
    {
        private readonly int mLocationId;
        private ToolDisplay mTool;
        private string mQuantityText = string.Empty;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the overlay is shown on.</param>
        /// <param name="toolId">The tool.</param>
        /// <param name="locationId">The display's device location.</param>
        public FullToolQuantityUpdateOverlayVM(IDisplayManagerInfo info, int toolId, int locationId)
            : base($"{GUIStrings.Update}: {GUIStrings.Count}", info)
        {
            ToolId = toolId;
            mLocationId = locationId;
            Launch();
        }

        public int ToolId { get; }

        /// <summary>The tool, once read; null when not found.</summary>
        public ToolDisplay Tool => mTool;

        /// <summary>The new quantity as typed (bound two-way).</summary>
        public string QuantityText
        {
            get => mQuantityText;
            set
            {
                mQuantityText = value ?? string.Empty;
                OnPropertyChanged(nameof(QuantityText));
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Reads the tool; a tool not found is reported and the overlay closes.</summary>
        public override void Activate()
        {
            base.Activate();
            mTool = DisplayDbReader.Read(Info, connection => new ToolDisplayGetter(connection, Info.UserDefinedFieldCache).GetByPrimaryKey(ToolId));
            if (mTool == null)
            {
                new MessageOverlayVM(GUIStrings.ItemNotFound, Info, null, 5).Launch();
                HardCancel(OverlayFinishTypes.FinishedFailure);
                return;
            }
            UserInstructions = $"{GUIStrings.Update}: {mTool.ToolDescriptionString}";
            QuantityText = mTool.ToolInfo.Quantity.ToString(CultureInfo.CurrentCulture);
            OnPropertyChanged(nameof(Tool));
        }

        //---------------------------------------------------------------------------------------------
        protected override bool FinishCommandCanExecute()
        {
            return mTool != null && TryQuantity(out decimal quantity) && quantity != mTool.ToolInfo.Quantity;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Saves the new quantity.</summary>
        protected override void FinishCommandExecute()
        {
            if (TryQuantity(out decimal quantity))
            {
                Log.Write($"Quantity of tool {mTool.Id}: {mTool.ToolInfo.Quantity} -> {quantity}");
                mTool.ToolInfo.Quantity = quantity;
                ToolChangeUpdaterFactory.ExecuteUpdater(Info, mTool.WcfUpdate(DateTime.UtcNow, Info.CurrentEmployee), mTool.ToolInfo.DeviceLocationID, mLocationId);
            }
            base.FinishCommandExecute();
        }

        //---------------------------------------------------------------------------------------------
        private bool TryQuantity(out decimal quantity)
        {
            return decimal.TryParse(mQuantityText, NumberStyles.Number, CultureInfo.CurrentCulture, out quantity) && quantity >= 0;
        }
    }
}
