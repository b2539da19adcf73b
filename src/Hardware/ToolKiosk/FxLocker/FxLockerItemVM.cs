/*
 * Pairs a module's layout record with the view item drawn for it. Position, size, address and type
 * are read straight from the module record, so the grid can place the item.
 */
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.ToolKiosk.FxLocker
{
    public class FxLockerItemVM
    {
        public FxLockerItemVM(FxModuleItem moduleItem, IFxLockerVmItem wrappedItem)
        {
            this.ModuleItem = moduleItem;
            this.WrappedItem = wrappedItem;
        }
        public FxModuleItem ModuleItem { get; set; }
        public int X => this.ModuleItem.X;
        public int Y => this.ModuleItem.Y;
        public int Height => this.ModuleItem.Height;
        public int Width => this.ModuleItem.Width;
        public int Address => this.ModuleItem.Address;
        public FxModuleItemTypes ItemType => this.ModuleItem.ItemType;
        public IFxLockerVmItem WrappedItem { get; }
        /// <summary>
        /// False only for the frame address used by FxLockerBorderItem. It checks the module
        /// record's address, not the wrapped item's.
        /// </summary>
        public bool Addressable => this.Address != FxLockerBorderItem.CONFIGURED_ADDRESS;
    }
}
