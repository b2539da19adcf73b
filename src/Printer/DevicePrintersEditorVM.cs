/*
 * Hosts the shared printer editor as a device overlay and saves its result to the device's
 * parameters. The editor reports changes through a callback that sets mIsChanged, and that flag
 * enables Finish. Finish writes every printer parameter over one database connection and then
 * publishes the new printer list. Two static helpers convert between a WcfDeviceParameters object
 * and a list of PrinterConfig in either direction.
 */
using ToolControlGUI;
using ToolControlGUI.Printer;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System.Collections.Generic;
using System.Linq;
using ToolControlGUI.Shared;
using ToolControlSystem;
using ToolControlSystem.LocalizedText;
using ToolControlDatabase;
using ToolControlDatabase.Update;

namespace ToolControlDevice.Printer
{
    public class DevicePrintersEditorVM : AbstractStandardDeviceOverlayVM, IStandardOverlay
    {
        #region fields

        private readonly PrintersEditorVM mPrintersEditorVM;
        private bool mIsChanged;

        #endregion

        // This serves as a flag to notify IStandardOverlayControlContent that this overlay does not size well according to the maximum width available, center instead
        public bool IsHorizontallyMaximized
        {
            get { return false; }
        }

        public object ContentVM
        {
            get { return mPrintersEditorVM; }
        }

        #region constructor

        public DevicePrintersEditorVM(IDeviceInfo info)
            : base(GUIStrings.Printers, info)
        {
            // Shipping locations get the editor with the two trailing flags reversed. The edit
            // permission comes from the current employee's device permissions, indexed by the
            // PrinterSetup enum value.
            bool isAtShipping = info.DeviceLocation.LocationType == LocationTypes.Shipping;
            mPrintersEditorVM = new PrintersEditorVM(info, o => { mIsChanged = o; }, info.CurrentEmployeePermissionsAtDevice[(int)Permissions.PrinterSetup], !isAtShipping, isAtShipping);
        }

        #endregion

        protected override bool FinishCommandCanExecute()
        {
            // Finish stays disabled until the editor has reported a change.
            return mIsChanged;
        }

        protected override void FinishCommandExecute()
        {
            Info.ErrorHandlerFactory(() =>
            {
                if (mIsChanged)
                {
                    var printersUpdate = mPrintersEditorVM.GetPrinterUpdate();

                    using (var dbConnection = DalFactory.GetDbConnection(Info.DbConnectionString))
                    {
                        dbConnection.Open();
                        // Every printer parameter is written, not only the changed ones: a
                        // parameter with no matching update gets a null name and type. Example: an
                        // update holding only one printer type writes that printer's name to its
                        // parameter and clears all the other printer parameters.
                        EnumHelpers.DoForAll<ParameterNamesDevice>(n =>
                        {
                            if (n.IsPrinter())
                            {
                                var match = printersUpdate.FirstOrDefault(pu => pu.Type.GetParameterNamesDevice() == n);
                                new DeviceParametersDb(dbConnection).UpdateSingleParameter(n, match?.Name, null, (int?)match?.Type);
                            }
                        });
                    }
                    
                    // Published only after the database writes complete, so listeners receive the
                    // configuration that was saved.
                    Info.EventManager.GetEvent<Events.PrintersUpdateEvent>().Publish(printersUpdate);
                }
                // If the save throws, this line is not reached and the overlay does not finish
                // through the base class.
                base.FinishCommandExecute();
            }, ConditionLocations.DevicePrintersEditorVMFinishCommandExecute, null);
        }

        public static void UpdateDeviceParameters(List<PrinterConfig> printers, WcfDeviceParameters parameters)
        {
            // Clearing first makes the call a full replacement, so printers absent from the list
            // are removed from the parameters.
            parameters.ClearPrinters();
            SupportedPrinterTypesHelpers.UpdatePrinters(parameters, printers);
        }

        public static void UpdatePrintersList(WcfDeviceParameters deviceParameters, List<PrinterConfig> printers)
        {
            // Rebuilds the list in place, so callers holding the same list reference see the new
            // contents; each printer's display name becomes Name and its id becomes TypeInt.
            printers.Clear();
            deviceParameters.GetPrinters().ForEach(p => printers.Add(new PrinterConfig { Name = p.DisplayName, TypeInt = p.Id }));
        }
    }
}
