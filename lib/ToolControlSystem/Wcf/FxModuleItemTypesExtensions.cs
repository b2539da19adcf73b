using ToolControlSystem.LocalizedText;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// What each kind of layout item can be used for: whether it has a latch on the CBI board's
    /// bus, and which workflows may pick it as a compartment.
    /// </summary>
    public static class FxModuleItemTypesExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True for items whose door has a latch with an address on the CBI board (doors, the drop
        /// chute inlet, the chute's retrieve compartment and the tracking bags drawer). Frames,
        /// blank panels and Empty have none and carry address -1.
        /// </summary>
        public static bool HasAddressableLatch(this FxModuleItemTypes type)
        {
            switch (type)
            {
                case FxModuleItemTypes.Door:
                case FxModuleItemTypes.DropChute:
                case FxModuleItemTypes.DropChuteRetrieve:
                case FxModuleItemTypes.TrackingBags:
                    return true;
                default:
                    return false;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True for items a user may drop tools into: a door compartment or the drop chute. The
        /// chute's retrieve compartment is filled only through the chute.
        /// </summary>
        public static bool IsDropOffCandidate(this FxModuleItemTypes type)
        {
            return type == FxModuleItemTypes.Door || type == FxModuleItemTypes.DropChute;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True for items tools can be delivered into for an employee to receive: door
        /// compartments only.
        /// </summary>
        public static bool IsDeliveryCandidate(this FxModuleItemTypes type)
        {
            return type == FxModuleItemTypes.Door;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True for items that may be chosen as the tracking bags drawer: a door compartment, or
        /// the item already chosen.
        /// </summary>
        public static bool IsBagTagCandidate(this FxModuleItemTypes type)
        {
            return type == FxModuleItemTypes.Door || type == FxModuleItemTypes.TrackingBags;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The text shown on the item's cell.</summary>
        public static string Description(this FxModuleItemTypes type)
        {
            switch (type)
            {
                case FxModuleItemTypes.Frame:
                    return GUIStrings.Frame;
                case FxModuleItemTypes.Door:
                    return GUIStrings.Door;
                case FxModuleItemTypes.Other:
                    return GUIStrings.Other;
                case FxModuleItemTypes.DropChute:
                    return GUIStrings.DropChute;
                case FxModuleItemTypes.DropChuteRetrieve:
                    return GUIStrings.DropChuteRetrieve;
                case FxModuleItemTypes.TrackingBags:
                    return GUIStrings.TrackingBags;
                default:
                    return GUIStrings.Empty;
            }
        }
    }
}
