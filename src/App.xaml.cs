using System;
using System.Configuration;
using System.Windows;
using System.Windows.Threading;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlDevice
{
    /// <summary>
    /// The program's start on the device: picks the device type (DeviceTypeChoice, from the command
    /// line or the app config) and opens the main window, which starts the device. Without a
    /// device type the program says how to give one and ends.
    /// </summary>
    public partial class App : Application
    {
        //---------------------------------------------------------------------------------------------
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            DeviceHardwareTypes? expectedHardware;
            try
            {
                expectedHardware = DeviceTypeChoice.Get(e.Args, ConfigurationManager.AppSettings);
            }
            catch (ArgumentException ex)
            {
                StopWithoutDevice(ex.Message);
                return;
            }

            if (expectedHardware == null)
            {
                StopWithoutDevice($"No device type given. Start the program with --device NAME, or set the app setting " +
                                  $"{DeviceTypeChoice.APP_SETTING} in ToolControlDevice.exe.config; NAME is one of {DeviceTypeChoice.ValidNames()}.");
                return;
            }

            var window = new MainWindow(expectedHardware.Value);
            MainWindow = window;
            window.Show();
        }

        //---------------------------------------------------------------------------------------------
        private void StopWithoutDevice(string message)
        {
            Log.Write(Log.Type.Error, message);
            Log.Flush();
            MessageBox.Show(message, "Tool control", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>An error nothing handled (e.g. a failed Mediator initialize) is logged before the program ends.</summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Write(Log.Type.Error, e.Exception);
            Log.Flush();
        }
    }
}
