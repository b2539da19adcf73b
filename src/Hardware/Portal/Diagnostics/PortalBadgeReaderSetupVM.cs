/*
 * Runs the portal badge scanner setup check and lets the user set which of two connected badge
 * readers is the secondary one, by scanning a badge at the computer. Construction puts the device
 * into diagnostics mode and subscribes to scan events on a background thread. OnFinished undoes
 * both and then invokes the callback. Activate and the cancel buttons show a summary: the setup
 * check result plus a listener item that echoes each scan. The start button arms a one-shot flag
 * that the next scan consumes. If that scan came from a known badge reader, the other connected id
 * is saved as the secondary id in memory, in the database and in the event log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlGUI;
using ToolControlGUI.Diagnostics;
using ToolControlGUI.HardwareInterfaces;
using ToolControlGUI.Shared;
using ToolControlSystem.Enums;
using EventLog = ToolControlOperations.EventLog;
using LocalizedText = ToolControlSystem.LocalizedText;

namespace ToolControlDevice.Hardware.Portal.Diagnostics {
  public class PortalBadgeReaderSetupVM: AbstractDiagnosticsVM {

    private readonly IDeviceInfo mDeviceInfo;
    /// <summary>
    /// Invoked with null as the very last step of OnFinished.
    /// </summary>
    private readonly Action<object> mCallback;

    /// <summary>
    /// The item most recently created by AddNewTestHeader; later UpdateDetails and Finish calls in
    /// this class write to it.
    /// </summary>
    private DiagnosticTestMonitor mCurrentMonitor;
    /// <summary>
    /// The item that shows details of each scan. It is set to null on every state change, so during
    /// the id process scan details go only to the current header.
    /// </summary>
    private DiagnosticTestMonitor mBadgeListener;

    /// <summary>
    /// One-shot flag. StartBadgeScannerIdProcess sets it; the first scan received or a return to
    /// the summary clears it.
    /// </summary>
    private bool mTerminalBadgeScannerIdProcessEnabled;
    /// <summary>
    /// Set only when the check reports incorrectly configured readers, and never reset in this
    /// class. It makes badge sources display as Computer or Door instead of Unconfigured.
    /// </summary>
    private bool mBadgeScannersAreIdentified;

    /// <summary>
    /// The four menus are swapped into mMenuOptionsCollection, each time followed by
    /// OnPropertyChanged so the bound buttons refresh.
    /// </summary>
    private readonly List<IMenuButtonProvider> mEmptyListMenu;
    private readonly List<IMenuButtonProvider> mStartProcessMenu;
    private readonly List<IMenuButtonProvider> mCancelProcessMenu;
    private readonly List<IMenuButtonProvider> mCancelOrRestartMenu;

    /// <summary>
    /// These glyphs are also embedded in prompt headers, so the instructions show the same symbol
    /// as the button to press.
    /// </summary>
    private const string START_SETUP_BUTTON_TEXT = "▶";
    private const string CANCEL_BUTTON_TEXT = "X";

    /// <summary>
    /// The subtitle cuts location names longer than 50 characters. A 60-character name becomes its
    /// first 50 characters plus "...", followed by " (serial)".
    /// </summary>
    public PortalBadgeReaderSetupVM(IDeviceInfo info, Action<object> callback):
      base(ToolControlSystem.LocalizedText.GUIStrings.Diagnostics + ": " + ToolControlSystem.LocalizedText.GUIStrings.BadgeScanner,
           info,
           (info.DeviceLocation.Name.Length > 50 ? info.DeviceLocation.Name.Substring(0, 50) + "..." : info.DeviceLocation.Name)
           + " (" + info.Device.SerialNumber + ")") {

      mDeviceInfo = info;
      mCallback = callback;

      mEmptyListMenu = new List<IMenuButtonProvider>();

      mStartProcessMenu = new List<IMenuButtonProvider> {
        new MainMenuItem(START_SETUP_BUTTON_TEXT,
                         (Action)(() => { StartBadgeScannerIdProcess(); }),
                         ConditionLocations.BadgeScannerIdStartProcess),
      };

      mCancelProcessMenu = new List<IMenuButtonProvider> {
        new MainMenuItem(CANCEL_BUTTON_TEXT,
                         (Action)(() => { ShowSummaryAndInstructions(); }),
                         ConditionLocations.BadgeScannerIdCancelProcess),
      };

      mCancelOrRestartMenu = new List<IMenuButtonProvider> {
        new MainMenuItem(CANCEL_BUTTON_TEXT,
                         (Action)(() => { ShowSummaryAndInstructions(); }),
                         ConditionLocations.BadgeScannerIdCancelProcess),
        new MainMenuItem(START_SETUP_BUTTON_TEXT,
                         (Action)(() => { StartBadgeScannerIdProcess(); }),
                         ConditionLocations.BadgeScannerIdStartProcess),
      };

      // Starts with no buttons; the setup check in Activate decides whether to offer the start
      // button.
      mMenuOptionsCollection = mEmptyListMenu;
      Info.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Diagnostics);
      // The handler runs on a background thread, and the subscription holds a strong reference.
      // OnFinished must therefore unsubscribe, or the handler would keep receiving scans after
      // diagnostics end.
      Info.EventManager.GetEvent<UserScanReceivedEvent>().Subscribe(OnUserScanReceivedEvent, Microsoft.Practices.Composite.Presentation.Events.ThreadOption.BackgroundThread, true);
      mDeviceInfo.SaveEventLogToDatabase(EventLog.Events.Device.DiagnosticsLogBuilder.DiagnosticsModeStarted(Info.EventInfo, "Badge Reader Setup"));
    }

    public override void Activate() {
      ShowSummaryAndInstructions();
    }

    /// <summary>
    /// Undoes the constructor's work: logs the end, stops handling scans, restores normal mode,
    /// then lets the base class finish before notifying the caller.
    /// </summary>
    protected override void OnFinished() {
      mDeviceInfo.SaveEventLogToDatabase(EventLog.Events.Device.DiagnosticsLogBuilder.DiagnosticsModeEnded(Info.EventInfo, "Badge Reader Setup"));
      Info.EventManager.GetEvent<UserScanReceivedEvent>().Unsubscribe(OnUserScanReceivedEvent);
      Info.EventManager.GetEvent<Events.ChangeDeviceOperatingModeEvent>().Publish(DeviceOperatingModes.Normal);
      base.OnFinished();
      mCallback?.Invoke(null);
    }

    /// <summary>
    /// Disarms the id process, clears the items, reruns the check and adds a fresh scan listener.
    /// The menu changes only when the check finds a setup that can be started.
    /// </summary>
    private void ShowSummaryAndInstructions() {
      UpdateTestInfo();
      // Nulled before the items are cleared, so a scan arriving on the background thread does not
      // write into an item that is being removed.
      mBadgeListener = null;
      mTerminalBadgeScannerIdProcessEnabled = false;
      ClearTestItems();
      GetBadgeReaderInfo();
      ListenForBadgeScans();
    }

    /// <summary>
    /// Arms the id process. Only the cancel button is offered, and the prompt header also names the
    /// cancel glyph.
    /// </summary>
    private void StartBadgeScannerIdProcess() {
      UpdateTestInfo();
      mBadgeListener = null;
      mTerminalBadgeScannerIdProcessEnabled = true;
      mMenuOptionsCollection = mCancelProcessMenu;
      OnPropertyChanged(nameof(MenuOptionsCollection));
      ClearTestItems();
      AddNewTestHeader(ToolControlSystem.LocalizedText.GUIStrings.ScanBadgeAtComputer,
                         CANCEL_BUTTON_TEXT + ": " + ToolControlSystem.LocalizedText.GUIStrings.Cancel);
    }

    /// <summary>
    /// Asks the portal hardware whether setup is needed and turns the result condition into headers
    /// and menus. With none or a single scanner found, an error header is shown and no start button
    /// is offered. With not-configured or incorrectly-configured readers, the start button is
    /// offered. The check's own item is added last, so it appears below any header.
    /// </summary>
    private void GetBadgeReaderInfo() {
      var monitor = new DiagnosticTestMonitor(0, ToolControlSystem.LocalizedText.GUIStrings.CheckingFor + ": " +
                                                 ToolControlSystem.LocalizedText.GUIStrings.BadgeScanner);
      PortalHardware.CheckForBadgeReaderSetupRequired(mDeviceInfo, monitor);

      if (monitor.Result.Condition == ConditionCodes.BadgeScannerIdNoneFoundError) {
        AddNewTestHeader(ToolControlSystem.LocalizedText.GUIStrings.BadgeScanner + ": " +
                                  ToolControlSystem.LocalizedText.GUIStrings.NotAvailable);
        // mCurrentMonitor here is the header just added above.
        mCurrentMonitor.UpdateDetails(ToolControlSystem.LocalizedText.GUIStrings.CannotCompleteProcess);
      } else if (monitor.Result.Condition == ConditionCodes.BadgeScannerIdSingleFoundError) {
        AddNewTestHeader(ToolControlSystem.LocalizedText.GUIStrings.DualBadgeScannersRequired);
        mCurrentMonitor.UpdateDetails(ToolControlSystem.LocalizedText.GUIStrings.CannotCompleteProcess);
      } else if (monitor.Result.Condition == ConditionCodes.BadgeScannerIdNotConfigured ||
                 monitor.Result.Condition == ConditionCodes.BadgeScannerIdIncorrectlyConfigured) {
        mMenuOptionsCollection = mStartProcessMenu;
        OnPropertyChanged(nameof(MenuOptionsCollection));
        if (monitor.Result.Condition == ConditionCodes.BadgeScannerIdNotConfigured) {
          AddNewTestHeader(START_SETUP_BUTTON_TEXT + ": " + ToolControlSystem.LocalizedText.GUIStrings.Setup + ": " +
                           ToolControlSystem.LocalizedText.GUIStrings.BadgeScanner);
        } else {
          // In the incorrectly-configured case, the restart instruction goes into the check item's
          // details instead of a new header.
          monitor.UpdateDetails(START_SETUP_BUTTON_TEXT + ": " +
                                ToolControlSystem.LocalizedText.GUIStrings.ChangeDualBadgeScannerPositions);
          mBadgeScannersAreIdentified = true;
        }
      }
      AddTestItem(monitor);
    }

    private void ListenForBadgeScans() {
      mBadgeListener = new DiagnosticTestMonitor(1, ToolControlSystem.LocalizedText.GUIStrings.ScanBadgeToCheck,
                                                 ConditionLocations.BadgeScannerIdListenForScans, false, true);
      AddTestItem(mBadgeListener);
    }

    /// <summary>
    /// Maps a scan source to display text. For example, DoorBadgeReader with badgeReadersConfigured
    /// true gives the localized "Badge Scanner (Door)"; with false it gives "Badge Scanner
    /// (Unconfigured)". Any other source throws NotImplementedException.
    /// </summary>
    public static string UserScanDataToPortalSetupString(UserScanSources source, bool badgeReadersConfigured) {
      switch (source) {
        case UserScanSources.ScannerGun:
          return ToolControlSystem.LocalizedText.GUIStrings.Keyboard;
        case UserScanSources.BarCode:
          return ToolControlSystem.LocalizedText.GUIStrings.BarCodeScanner;
        case UserScanSources.ComputerBadgeReader:
          return ToolControlSystem.LocalizedText.GUIStrings.BadgeScanner + " (" +
                 (badgeReadersConfigured ? ToolControlSystem.LocalizedText.GUIStrings.Computer :
                                           ToolControlSystem.LocalizedText.GUIStrings.Unconfigured) + ")";
        case UserScanSources.DoorBadgeReader:
          return ToolControlSystem.LocalizedText.GUIStrings.BadgeScanner + " (" +
                 (badgeReadersConfigured ? ToolControlSystem.LocalizedText.GUIStrings.Door :
                                           ToolControlSystem.LocalizedText.GUIStrings.Unconfigured) + ")";
        default:
          throw new NotImplementedException(source.ToString());
      }
    }

    /// <summary>
    /// Runs on the background thread, wrapped so that exceptions are reported under this condition
    /// location. The details read as "&lt;value&gt; &lt;From&gt; &lt;source text&gt; (&lt;source
    /// id&gt;)".
    /// </summary>
    private void OnUserScanReceivedEvent(UserScanData scan) {
      ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.BadgeScannerIdReceiveScanEventData, mDeviceInfo,
        () => {
          UpdateTestInfo();
          var scanDetails =
            $"{scan.ScanValue} {ToolControlSystem.LocalizedText.GUIStrings.From} " +
            $"{UserScanDataToPortalSetupString(scan.ScanSource, mBadgeScannersAreIdentified)} ({scan.SourceId})";

          if (mBadgeListener != null)
            mBadgeListener.ReplaceDetails(scanDetails);

          // The flag is cleared first, so only the first scan after Start is evaluated; further
          // scans only update the listener.
          if (mTerminalBadgeScannerIdProcessEnabled) {
            mTerminalBadgeScannerIdProcessEnabled = false;
            AddNewTestHeader(ToolControlSystem.LocalizedText.GUIStrings.Received);
            mCurrentMonitor.UpdateDetails(scanDetails);

            bool success = false;
            if (scan.ScanSource == UserScanSources.ComputerBadgeReader ||
                scan.ScanSource == UserScanSources.DoorBadgeReader) {
              var badgeScanner = (RFIDeasBadgeScanner)mDeviceInfo.ScanManager.ListenerList.FirstOrDefault(
                                                         i => i is RFIDeasBadgeScanner);
              // The scanned id must be one the badge scanner listener knows. The first other
              // connected id becomes the secondary, which makes the scanned reader the computer
              // one.
              if (badgeScanner.ConnectedDeviceIds.Contains(scan.SourceId)) {
                var secondaryId = badgeScanner.ConnectedDeviceIds.FirstOrDefault(did => did != scan.SourceId);
                if (secondaryId != -1) {
                  badgeScanner.SecondaryScannerId = secondaryId;
                  // The database and event log are written only when the id actually changes;
                  // otherwise the item reports no change.
                  if (mDeviceInfo.DeviceParameters.SecondaryBadgeReaderDeviceID != secondaryId) {
                    mCurrentMonitor.UpdateDetails(ToolControlSystem.LocalizedText.GUIStrings.Update + ": " +
                                                  ToolControlSystem.LocalizedText.GUIStrings.Database);
                    using (var conn = ToolControlDatabase.DalFactory.GetDbConnection(mDeviceInfo.DbConnectionString)) {
                      conn.Open();
                      var update = new ToolControlDatabase.Update.DeviceParametersDb(conn);
                      Common.Log.Write($"Saving {nameof(mDeviceInfo.DeviceParameters.SecondaryBadgeReaderDeviceID)} of {secondaryId} to database");
                      update.UpdateSingleParameter(ParameterNamesDevice.SecondaryBadgeReaderDeviceID, (string)null, null, secondaryId);
                    }
                    // Logged before the in-memory value is replaced, so the entry records both the
                    // old id and the new one.
                    mDeviceInfo.SaveEventLogToDatabase(EventLog.DbChange.ParameterLogBuilder.SecondaryBadgeScannerIdChanged(
                      mDeviceInfo.EventInfo, mDeviceInfo.DeviceParameters.SecondaryBadgeReaderDeviceID, secondaryId));
                    mDeviceInfo.DeviceParameters.SecondaryBadgeReaderDeviceID = secondaryId;
                  } else {
                    mCurrentMonitor.UpdateDetails(ToolControlSystem.LocalizedText.GUIStrings.NoChange);
                  }
                  mCurrentMonitor.Finish();
                  success = true;
                }
              } else {
                // An unknown source id leaves success false, so the retry menu is shown.
                mCurrentMonitor.UpdateDetails("badge scanner source id not expected by scan manager");
              }
            } else {
              mCurrentMonitor.UpdateDetails(ToolControlSystem.LocalizedText.GUIStrings.Source + ": " +
                                            ToolControlSystem.LocalizedText.GUIStrings.Invalid);
              mCurrentMonitor.Finish(ConditionCodes.BadgeScannerIdNotReceivedBadgeScanner);
            }

            // On success the buttons are removed and the process is marked finished. Otherwise the
            // user gets cancel and restart.
            if (success) {
              mMenuOptionsCollection = mEmptyListMenu;
              OnPropertyChanged(nameof(MenuOptionsCollection));
              AddNewTestHeader(ToolControlSystem.LocalizedText.GUIStrings.Setup + ": " + ToolControlSystem.LocalizedText.GUIStrings.Complete);
              mCurrentMonitor.Finish();
              Successful = true;
              ProcessActive = false;
            } else {
              mMenuOptionsCollection = mCancelOrRestartMenu;
              OnPropertyChanged(nameof(MenuOptionsCollection));
              AddNewTestHeader(START_SETUP_BUTTON_TEXT + ": " + ToolControlSystem.LocalizedText.GUIStrings.Retry);
            }
          }
        }
      );
    }

    /// <summary>
    /// Creates a new header item and makes it mCurrentMonitor. Details are only set when given.
    /// </summary>
    private void AddNewTestHeader(string header, string details = null) {
      mCurrentMonitor = new DiagnosticTestMonitor(0, header, ConditionLocations.BadgeScannerIdAddTestHeader);
      AddTestItem(mCurrentMonitor);
      if (details != null) {
        mCurrentMonitor.UpdateDetails(details);
      }
    }
  }
}
