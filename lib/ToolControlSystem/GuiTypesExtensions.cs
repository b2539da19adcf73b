using System;
using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    /// <summary>
    /// What each GUI type (the program's flavour) is allowed to do. The device flavours
    /// (ToolboxLocker, Kiosk, Portal, Standalone and the ToolControl family) run as the appliance's
    /// shell and own its operating system; the tool crib and the check-out device run on a
    /// customer's PC.
    /// </summary>
    public static class GuiTypesExtensions
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True when this program owns the machine's operating system: it may restart Windows, repair
        /// the disk cache settings and offer the Windows tools (Explorer, Task Manager, network setup).
        /// </summary>
        public static bool DoesGuiTypeSoftwareControlOS(this GuiTypes guiType)
        {
            switch (guiType)
            {
                case GuiTypes.ToolboxLocker:
                case GuiTypes.Kiosk:
                case GuiTypes.Portal:
                case GuiTypes.Standalone:
                case GuiTypes.ToolControl:
                case GuiTypes.ToolboxBL:
                case GuiTypes.ToolboxSS:
                case GuiTypes.ToolBalancer20:
                    return true;
                default:
                    return false;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True for the GUI types that have a printer configuration screen (the kiosk and the portal,
        /// which print, and the ToolControl family); ITControlsMenuVM.GetPrinterConfigVmForGuiType
        /// builds it for exactly these.
        /// </summary>
        public static bool SupportsPrinterConfig(this GuiTypes guiType)
        {
            switch (guiType)
            {
                case GuiTypes.Kiosk:
                case GuiTypes.Portal:
                case GuiTypes.ToolControl:
                case GuiTypes.ToolboxBL:
                case GuiTypes.ToolboxSS:
                case GuiTypes.ToolBalancer20:
                    return true;
                default:
                    return false;
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True when the GUI type keeps the local device database (the SQLite "Device" file); the
        /// check-out device works on the service's data only.
        /// </summary>
        public static bool HasDeviceDb(this GuiTypes guiType)
        {
            return guiType != GuiTypes.None && guiType != GuiTypes.CheckOutDevice;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The file type under which the service offers this GUI type's software update: the device
        /// client load for every GUI type that runs on a device. None has no software and throws
        /// NotSupportedException.
        /// </summary>
        public static FileTypes GetUpdateFileType(this GuiTypes guiType)
        {
            if (guiType == GuiTypes.None)
            {
                throw new NotSupportedException(guiType.ToString());
            }

            return FileTypes.DeviceClientLoadFile;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// True for the GUI types that run on the appliance's own panel PC, whose touch screen is an
        /// eGalax one (calibrated with eGalaxTouch's xAuto4PtsCal.exe); a customer's PC has its own.
        /// </summary>
        public static bool Has_eGalaxTouchscreen(this GuiTypes guiType)
        {
            return guiType.DoesGuiTypeSoftwareControlOS();
        }
    }
}
