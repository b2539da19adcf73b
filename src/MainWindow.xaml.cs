using System.Windows;
using Common;
using ToolControlDevice.MainControls;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice
{
    /// <summary>
    /// The program's main window (the "MediatedMainWindow"): a DeviceWindowManager creates the
    /// Mediator of the expected device type, sets it as the window's data context and starts it
    /// once the window is loaded. The window shows the main control of the device's GUI type,
    /// rebuilt in the display's language when that changes, under the Mediator's overlays. On the
    /// device it fills the screen; with simulated hardware or a debugger it is an ordinary window.
    /// </summary>
    public partial class MainWindow : Window, IDeviceMainWindow
    {
        private readonly DeviceWindowManager mWindowManager;

        //---------------------------------------------------------------------------------------------
        /// <param name="expectedHardware">The device type the program runs as (see DeviceTypeChoice).</param>
        public MainWindow(DeviceHardwareTypes expectedHardware)
        {
            Log.Write($"Main window for {expectedHardware}");

            // The components are built by the manager's first callback, once the Mediator has
            // set the language (InitializeComponentDisplay).
            mWindowManager = new DeviceWindowManager(this, expectedHardware, true);
            mWindowManager.StartManaging();

            Loaded += OnLoaded;
        }

        //---------------------------------------------------------------------------------------------
        public Mediator mMediator { get; set; }

        public IDeviceMainControl MainControl { get; private set; }

        //---------------------------------------------------------------------------------------------
        public void InitializeComponentDisplay()
        {
            InitializeComponent();
        }

        //---------------------------------------------------------------------------------------------
        public void SetDataContext(object context)
        {
            DataContext = context;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Builds the main control of the Mediator's GUI type in the display's current language.</summary>
        public void ReplaceMainControl()
        {
            GuiTypes guiType = mMediator?.GuiType ?? GuiTypes.None;
            Languages language = mMediator?.SelectedLanguage ?? default;
            Log.Write($"Main control for {guiType} in {language}");

            IDeviceMainControl control = CreateMainControl(guiType, language);
            MainControlHost.Content = control;
            MainControl = control;
        }

        //---------------------------------------------------------------------------------------------
        private static IDeviceMainControl CreateMainControl(GuiTypes guiType, Languages language)
        {
            switch (guiType)
            {
                case GuiTypes.ToolCrib:
                    return new ToolCribMainControl(language);
                case GuiTypes.Kiosk:
                    return new KioskMainControl(language);
                case GuiTypes.Portal:
                    return new PortalMainControl(language);
                default:
                    // Toolboxes and lockers; a device whose type is not known yet shows the plain
                    // device screen too (its start-up error is shown over it).
                    return new ToolboxLockerMainControl(language);
            }
        }

        //---------------------------------------------------------------------------------------------
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;
            mWindowManager.WindowLoadedHandler(isSimulatedOrDebugging =>
            {
                if (!isSimulatedOrDebugging)
                {
                    // On the device the program is the whole screen.
                    WindowStyle = WindowStyle.None;
                    ResizeMode = ResizeMode.NoResize;
                    WindowState = WindowState.Maximized;
                    Topmost = true;
                }
                Log.Write($"Main window started ({(isSimulatedOrDebugging ? "windowed" : "full screen")})");
            });
        }
    }
}
