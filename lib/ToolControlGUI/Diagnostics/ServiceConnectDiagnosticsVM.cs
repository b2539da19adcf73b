using System;
using System.Threading;
using Common;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Diagnostics
{
    /// <summary>
    /// Shows the steps of the display's connection to the service as they run: while the screen
    /// is open, the connection manager is asked (<see cref="ServiceDiagnosticsRequestEvent"/>) to
    /// hand it a row for each step of its attempts; closing the screen withdraws the request. The
    /// settings button runs the given settings action (e.g. the network menu).
    /// </summary>
    public class ServiceConnectDiagnosticsVM : AbstractDiagnosticsVM
    {
        /// <summary>The steps of a connection attempt (the rows' keys).</summary>
        public enum DiagnosticTests
        {
            Test,
            CreatingChannel,
            TimeSyncTest,
            TcpPingTest,
            IcmpPingTest,
            Connecting,
            SoftwareUpdate,
            Termination
        }

        private readonly Action mSettingsAction;
        private Action<object> mCallback;

        //---------------------------------------------------------------------------------------------
        /// <param name="info">The display the screen is shown on.</param>
        /// <param name="settingsAction">Run by the settings button; null hides the settings.</param>
        /// <param name="subTitle">A second line under the title; null for none.</param>
        /// <param name="callback">Called with null once the screen has closed.</param>
        public ServiceConnectDiagnosticsVM(IDisplayManagerInfo info, Action settingsAction, string subTitle = null, Action<object> callback = null)
            : base($"{GUIStrings.ServiceConnection}: {GUIStrings.Diagnostics}", info, subTitle)
        {
            mSettingsAction = settingsAction;
            mCallback = callback;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The row of a step; for <see cref="DiagnosticTests.Termination"/> the details are its title.</summary>
        public static DiagnosticTestMonitor TestMonitorFactory(DiagnosticTests test, ConditionLocations location, string details = null)
        {
            DiagnosticTestMonitor monitor;
            switch (test)
            {
                case DiagnosticTests.Test:
                    monitor = new DiagnosticTestMonitor((int)test, $"{GUIStrings.ServiceConnection} {GUIStrings.Test} {DateTime.Now:T}", location);
                    break;
                case DiagnosticTests.CreatingChannel:
                    monitor = new DiagnosticTestMonitor((int)test, $"{GUIStrings.ServiceConnection}: Channel", location);
                    break;
                case DiagnosticTests.TimeSyncTest:
                    monitor = new DiagnosticsCustomCurrentStateTestMonitor((int)test, GUIStrings.TimeSync, location);
                    break;
                case DiagnosticTests.TcpPingTest:
                    monitor = new DiagnosticTestMonitor((int)test, "TCP Ping", location);
                    break;
                case DiagnosticTests.IcmpPingTest:
                    monitor = new DiagnosticTestMonitor((int)test, "PING", location);
                    break;
                case DiagnosticTests.Connecting:
                    monitor = new DiagnosticTestMonitor((int)test, GUIStrings.Connecting, location);
                    break;
                case DiagnosticTests.SoftwareUpdate:
                    monitor = new DiagnosticTestMonitor((int)test, GUIStrings.SoftwareUpdate, location);
                    break;
                case DiagnosticTests.Termination:
                    return new DiagnosticTestMonitor((int)test, details, location, hasTimer: false, allowAutoFinish: true);
                default:
                    throw new NotImplementedException(test.ToString());
            }
            if (!string.IsNullOrEmpty(details))
            {
                monitor.UpdateDetails(details);
            }
            return monitor;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Asks the connection manager for the rows of its attempts.</summary>
        public override void Activate()
        {
            UpdateTestInfo();
            Info?.EventManager.GetEvent<ServiceDiagnosticsRequestEvent>().Publish(OnMonitorReceived);
            base.Activate();
        }

        //---------------------------------------------------------------------------------------------
        protected override bool SettingsCommandCanExecute()
        {
            return mSettingsAction != null;
        }

        //---------------------------------------------------------------------------------------------
        protected override void SettingsCommandExecute()
        {
            mSettingsAction?.Invoke();
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The screen only shows: it can always be left, and has nothing to finish.</summary>
        protected override bool FinishCommandCanExecute()
        {
            return false;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Withdraws the request for rows, then tells the caller.</summary>
        protected override void OnFinished()
        {
            Info?.EventManager.GetEvent<ServiceDiagnosticsRequestEvent>().Publish(null);
            base.OnFinished();
            Interlocked.Exchange(ref mCallback, null)?.Invoke(null);
        }

        //---------------------------------------------------------------------------------------------
        private void OnMonitorReceived(DiagnosticTestMonitor monitor)
        {
            if (IsFinished)
            {
                return;
            }
            AddTestItem(monitor);
            UpdateTestInfo();
        }
    }
}
