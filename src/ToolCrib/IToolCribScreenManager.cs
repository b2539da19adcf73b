/*
 * Declares what a tool crib screen exposes: instruction text for the user, a check for unsaved
 * changes and a selection flag.
 */
using ToolControlDevice.Hardware;
using ToolControlSystem.Enums;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using ToolControlGUI.Tools;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlDevice.Hardware.Toolbox.Configuration;
using ToolControlDevice.Login;
using ToolControlGUI.Reports;
using ToolControlDevice.Hardware.Toolbox;
using System.Xml.Serialization;
using ToolControlDevice.Hardware.Toolbox.Camera_Calibration;

namespace ToolControlDevice.ToolCrib
{
    public interface IToolCribScreenManager
    {
        /// <summary>
        /// Text that tells the user exactly what needs to be entered
        /// </summary>
        string Instructions { get; }
        bool AreThereUnsavedChanges();
        /// <summary>
        /// This is the only member here that callers can set as well as read.
        /// </summary>
        bool IsSelected { get; set; }
    }

}
