using System.Collections.Generic;
using System.Data.Common;
using Microsoft.Practices.Composite.Events;
using ToolControlGUI.Employees;
using ToolControlGUI.Printer;
using ToolControlGUI.Shared;
using ToolControlGUI.Tools;
using ToolControlGUI.UserDefinedFields;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlGUI
{
    /// <summary>
    /// What the screens know of the display they run on: its events, error handler, database and
    /// service, who is logged in and where, its language and its printers, and whether an overlay
    /// is shown on it.
    /// </summary>
    public interface IDisplayManagerInfo
    {
        IEventAggregator EventManager { get; }
        IErrorHandlerFactory ErrorHandlerFactory { get; }
        DbConnectionStringBuilder DbConnectionString { get; }
        GuiTypes GuiType { get; }
        EventLogInfo EventInfo { get; }

        IAdminClientService ServiceInterface { get; }
        IFileStreamService StreamInterface { get; }
        WcfServiceInfo ServiceInfo { get; }
        string SystemIdentifier { get; }

        WcfEmployee CurrentEmployee { get; }
        bool IsEmployeeLoggedIn { get; }
        EmployeeIdCardVM CurrentEmployeeIdCardVM { get; }
        WcfLocation CurrentLocation { get; }
        Languages SelectedLanguage { get; }

        bool CustomerApiEnabled { get; }
        List<PrinterConfig> Printers { get; }
        CustomizationManager CustomizationOptions { get; }
        AbstractToolDisplayListVM ToolListManager { get; }
        UserDefinedFieldCacheManager UserDefinedFieldCache { get; }

        /// <summary>Whether an overlay other than <paramref name="ignoredOverlay"/> is shown.</summary>
        bool IsOverlayShowing(AbstractOverlayVM ignoredOverlay = null);
    }
}
