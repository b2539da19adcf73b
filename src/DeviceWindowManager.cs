using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using Common;
using Microsoft.Practices.Composite.Presentation.Events;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlDevice {
    //-------------------------------------------------------------------------------------------
    public class DeviceWindowManager {
        //-------------------------------------------------------------------------------------------
        private readonly IDeviceMainWindow mDeviceMainWindow;
        private readonly DeviceHardwareTypes mHwType;

        //---------------------------------------------------------------------------------------------------------------
        public DeviceWindowManager(IDeviceMainWindow theWindow, DeviceHardwareTypes hwType, bool checkForUnsavedChangesOnClosing = false) {
            mDeviceMainWindow = theWindow;
            mHwType = hwType;

            // Any click resets the auto-logout timer directly, without waiting for a monitor
            // update.
            theWindow.PreviewMouseDown += OnWindowPreviewMouseDown;

            if (checkForUnsavedChangesOnClosing) {
                theWindow.Closing += OnWindowClosing;
            }
        }

        //---------------------------------------------------------------------------------------------------------------
        public void StartManaging() {
            // The first call has no mediator, so it goes straight to creation, with a null mutex.
            CreateOrReinitMediator(() => {
                //initialize the window components after we know the language
                mDeviceMainWindow.InitializeComponentDisplay();

                ReplaceMainControlIfNeeded();
            });
        }

        //---------------------------------------------------------------------------------------------------------------
        public void WindowLoadedHandler(Action<bool> callback) {
            Common.Log.Write("Loaded");
            
            InitializeMediator(() => {
                KeepAliveHelper.KeepAlive();
              
                // The callback gets true when the hardware is simulated or a debugger is attached.
                callback?.Invoke((mDeviceMainWindow.mMediator.HardwareLayer?.IsSimulatedHardware ?? false) || Debugger.IsAttached);
            });
        }

        //---------------------------------------------------------------------------------------------------------------
        private void OnWindowPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            //don't wait for a monitor update to reset the timer

            ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() => {
                AbstractLogoutMonitor.Reset(false);
            });
        }

        //---------------------------------------------------------------------------------------------------------------
        private void OnWindowClosing(object sender, CancelEventArgs e) {
            //cancel the request to do the actual close
            e.Cancel = true;

            //check whether there are unsaved changes
            if (mDeviceMainWindow.mMediator?.AreThereUnsavedChanges() == true) {
                e.Cancel = true;

                Common.Log.Write("Unsaved changes, asking user to confirm close");

                // If the dialog cannot be shown, the window is closed anyway rather than left
                // open.
                ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.DeviceWindowManagerOnWindowClosing,
                    _=>ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(CloseWithNoChangeCheck),
                    () => {
                    DialogOverlayVMFactory.Create(DialogOverlayOptions.YesNo,
                        mDeviceMainWindow.mMediator, x => OnDiscardChangesDialogResult(x, CloseWithNoChangeCheck))
                        .Launch();
                });

                //let the user decide whether they want to lose their changes
            } else {
                ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(CloseWithNoChangeCheck);
            }
        }

        //---------------------------------------------------------------------------------------------------------------
        private void CloseWithNoChangeCheck() {
            // Handlers come off before Close so the re-entrant Closing event does not cancel the
            // close again.
            mDeviceMainWindow.Closing -= OnWindowClosing;
            mDeviceMainWindow.PreviewMouseDown -= OnWindowPreviewMouseDown;

            DisposeMediator(mDeviceMainWindow.Close);
        }

        //---------------------------------------------------------------------------------------------------------------
        private void OnDiscardChangesDialogResult(bool result, Action continueCallback) {
            Common.Log.Write($"User response: {result}");

            // A "no" answer does nothing, and the window stays open with its changes.
            if (result) {
                //close it down
                if (continueCallback is { }) {
                    continueCallback.Invoke();
                }
            }
        }

        //---------------------------------------------------------------------------------------------------------------
        private void DisposeMediator(Action callback) {
            if (mDeviceMainWindow.mMediator is { }) {
                mDeviceMainWindow.mMediator.EventManager.GetEvent<CultureChangedEvent>()
                    .Unsubscribe(OnLanguageChangedEvent);

                mDeviceMainWindow.mMediator.EventManager.GetEvent<WindowReinitializeRequestEvent>()
                    .Unsubscribe(OnWindowReinitializeRequested);

                // Dispose runs off the UI thread; on error or success the callback is marshalled
                // back to the UI thread.
                ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.DeviceWindowManagerDisposeMediator,
                    _ => ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(callback),
                    () => {
                    mDeviceMainWindow.mMediator.Dispose();
                    mDeviceMainWindow.mMediator = null;

                    //because closing ends in a shutdown (which can end in a restart), we need to flush the last lines
                    //before we run out of time and/or the computer is restarted.
                    Log.Flush();

                    ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(callback);
                });
            } else {
                Log.Flush();
                callback();
            }
        }

        //---------------------------------------------------------------------------------------------------------------
        private void OnLanguageChangedEvent(Languages newLanguage) {
            ReplaceMainControlIfNeeded();
        }

        //---------------------------------------------------------------------------------------------------------------
        private void ReplaceMainControlIfNeeded(bool forceReplace = false) {
            //the control will be null when it is being created for the first time
            //there would be no need to re-create it when there is no difference in language

            if (forceReplace || mDeviceMainWindow.MainControl == null ||
                mDeviceMainWindow.MainControl.DisplayLanguage != mDeviceMainWindow.mMediator.SelectedLanguage) {
                mDeviceMainWindow.ReplaceMainControl();
            }
        }

        //---------------------------------------------------------------------------------------------------------------
        //will dispose current mediator if it exists
        private void CreateOrReinitMediator(Action callback) {
            //if we already have a mediator, then we are reinitializing,
            //so we will reuse the settings that it had

            Mutex mutex = null;

            // Reinit path: the old mediator's mutex is kept so the new mediator does not fail the
            // single-instance check against this process.
            if (mDeviceMainWindow.mMediator is { }) {
                //preserve the existing lock
                mutex = mDeviceMainWindow.mMediator.ProgramMutex;

                //unsubscribe from internal events
                mDeviceMainWindow.mMediator.EventManager.GetEvent<CultureChangedEvent>()
                    .Unsubscribe(OnLanguageChangedEvent);

                mDeviceMainWindow.mMediator.EventManager.GetEvent<WindowReinitializeRequestEvent>()
                    .Unsubscribe(OnWindowReinitializeRequested);

                //if there is no initialization error the device will perform all of the shutdown commands itself
                //however, if we were not successful in initializing the mediator, we need to shut down the server ourselves
                //otherwise, we will still be in event mode if we were to do the user logout here
                mDeviceMainWindow.mMediator.EventManager.GetEvent<ShutdownRequestEvent>().Publish(
                    new ToolControlGUI.Shared.Devices.ShutdownRequestInfo(ShutdownTypes.DeviceWindowReinitialize,
                        "MainWindow",
                        null,
                        false, () => ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(() => {
                            CreateMediator(null, mutex);
                        }
                        )
                    )
                );

                //callback is called even in case of fail
                if (callback is { }) {
                    callback();
                }
            } else {
                CreateMediator(callback, mutex);
            }
        }

        //---------------------------------------------------------------------------------------------------------------
        private void CreateMediator(System.Action callback, Mutex mutex = null) {
            //if we are initializing the environment than we will provide the mutex lock
            //a new lock will be needed if we are reinitializing
            bool isFirstInitialize = mutex is not null;

            mDeviceMainWindow.mMediator = new Initializer().GetMediator(mHwType, isFirstInitialize, mutex);

            //subscribe to internal events
            mDeviceMainWindow.mMediator.EventManager.GetEvent<CultureChangedEvent>().Subscribe(OnLanguageChangedEvent
                , ThreadOption.UIThread, true);

            mDeviceMainWindow.mMediator.EventManager.GetEvent<WindowReinitializeRequestEvent>()
                .Subscribe(OnWindowReinitializeRequested, ThreadOption.UIThread, true);

            //set the new linkage between the mediator and its viewmodel
            mDeviceMainWindow.SetDataContext(mDeviceMainWindow.mMediator);

            //only do the complete initialize if this is the first server initialization
            if (isFirstInitialize) {
                //initialize main control based on the language fo this window before it is displayed, to keep the language the same (database may give us a different( language
                ReplaceMainControlIfNeeded(true);

                //initialize based on the database
                InitializeMediator(callback);
            } else {
                callback?.Invoke();
            }
        }

        //---------------------------------------------------------------------------------------------------------------
        private void InitializeMediator(Action callback) {
            // Initialize runs in the background; a failure is rethrown on the UI thread so it
            // surfaces there instead of being only logged.
            ThreadHelper.BackgroundTaskWithExceptionLoggingAsync(() => {
                try {
                    mDeviceMainWindow.mMediator.Initialize();

                    ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(() => { callback?.Invoke(); });
                } catch (Exception ex) {
                    ThreadHelper.LaunchOnUIThreadNoExceptionHandlingAsync(() => {
                        throw new Exception("Initializer failed", ex);
                    });
                }
            });
        }

        //---------------------------------------------------------------------------------------------------------------
        private void OnWindowReinitializeRequested(object obj) {
            Common.Log.Write("Reinitializing");
            CreateOrReinitMediator(null);
        }
    } //end of class
} //end of namespace
