/*
 * Base for device menus: lays out buttons as 8 rows by 2 columns on portrait displays or 4 by 4
 * otherwise, and enables an option when it is always enabled or the current employee holds its
 * required permission at this device.
 */
using ToolControlGUI;
using ToolControlGUI.Shared;

namespace ToolControlDevice.OverlayControls;

public abstract class AbstractDeviceMenuVM : AbstractMenuVM
{
    protected IDeviceInfo mDeviceInfo;
    public int NumButtonRows { get; }
    public int NumButtonCols { get; }

    protected AbstractDeviceMenuVM(IDeviceInfo info, string title) : base(info, title)
    {
        mDeviceInfo = info;
        if (info.GuiType.DisplayIsPortraitMode())
        {
            NumButtonRows = 8;
            NumButtonCols = 2;
        }
        else
        {
            NumButtonRows = 4;
            NumButtonCols = 4;
        }
    }

    protected override bool MenuOptionSelectCommandCanExecute(IMenuButtonProvider option)
    {
        if (option.AlwaysEnabled)
        {
            return true;
        }

        // The permission enum's integer value is the index into the device's permission list.
        return mDeviceInfo.CurrentEmployeePermissionsAtDevice[(int)option.RequiredPermission];
    }
}
