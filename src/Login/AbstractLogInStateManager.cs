using System;
using System.Collections.Generic;
using System.Data.Common;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.Update;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Login
{
    /// <summary>
    /// Manages the state of the login process
    /// </summary>
    public abstract class AbstractLogInStateManager
    {
        protected IDeviceInfo mInfo;
        private IMainHwInterface mHw;
        private Action<LogInCompleteData> mCallback;
        /// <summary>
        /// The sign-in steps in order: lock-out, biometric, banner, work location, then hardware.
        /// Each step must end by calling AdvanceLogInProcess exactly once, or the login stalls and
        /// the callback never fires.
        /// </summary>
        private readonly List<Action> mLogInProcessList;
        private int mLogInProcessListIndex;
        protected LogInCompleteData mLogInData;
        private bool mHwHasError;
        protected const int INACTIVITY_TIMEOUT_SECS = 15;
        protected bool[] mLoginPermissions;
        protected abstract void IssuedToolLockOutCheck();
        protected abstract void BiometricCheck();
        protected abstract String GetBannerText();
        protected abstract void WorkLocationCheck();

        protected AbstractLogInStateManager(IDeviceInfo info, IMainHwInterface hw)
        {
            this.mInfo = info;
            this.mHw = hw;

            // This value is set here but is not read in this class.
            mHwHasError = !hw.SupportsLogin;
            mLogInProcessListIndex = 0;
            mLogInProcessList = new List<Action>
            {
                IssuedToolLockOutCheck,
                BiometricCheck,
                BannerCheck,
                WorkLocationCheck,
                HwLogIn
            };
        }

        /// <summary>
        /// Starts the login process without any login data
        /// </summary>
        /// <param name="pendingEmployee">employee to login</param>
        /// <param name="callback">Guaranteed to be called</param>
        public void StartLogIn(WcfEmployee pendingEmployee, Action<LogInCompleteData> callback)
        {
            // Index 0 runs every step from the lock-out check onward.
            StartLogIn(new LogInCompleteData()
                {
                    Employee = pendingEmployee
                },
                0,
                callback);
        }

        /// <summary>
        /// Supply existing log in dataz
        /// </summary>
        /// <param name="loginData"></param>
        /// <param name="callback"></param>
        public void StartLogIn(LogInCompleteData loginData, Action<LogInCompleteData> callback)
        {
            // Skips straight to the hardware step. IndexOf finds it through delegate equality,
            // which here gives 4.
            StartLogIn(loginData, mLogInProcessList.IndexOf(HwLogIn), callback);
        }

        /// <summary>
        /// Start the login process from a desired spot in the login process
        /// </summary>
        /// <param name="loginStartData"></param>
        /// <param name="processStartIndex"></param>
        /// <param name="callback"></param>
        protected void StartLogIn(LogInCompleteData loginStartData, int processStartIndex, Action<LogInCompleteData> callback)
        {
            //disable external login requests
            mInfo.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(true, 
                "AbstractLogInStateManager", "AbstractLogInStateManager", null));

            try
            {
                // Throws if Employee is null. On failure the language is reset to null.
                mInfo.SetSelectedLanguage(loginStartData.Employee.Language);

                mLogInProcessListIndex = processStartIndex;
                mCallback = callback;
                mLogInData = loginStartData;

                //get login permissions
                using (DbConnection conn = DalFactory.GetDbConnection(mInfo.DbConnectionString))
                {
                    conn.Open();
                    ProfileDb profDb = new ProfileDb(conn, false);
                    // Permissions are loaded before any step runs, so steps can read
                    // mLoginPermissions. A database error here ends the login with a failure code.
                    mLoginPermissions = profDb.GetEmployeeCombinedPermissions(mLogInData.Employee.Id, mInfo.DeviceLocation.Id);
                }
            }
            catch (Exception ex)
            {
                Log.Write("Login could not be started: " + ex);
                mCallback = callback;
                mLogInData = loginStartData;
                AdvanceLogInProcess(ConditionCodes.DBError);
                return;
            }
            
            AdvanceLogInProcess(ConditionCodes.DEVICE_LOGIN_IN_PROGRESS);
        }

        /// <summary>
        /// Advances the login process to the next level or bumps back out to abort the login process.
        /// </summary>
        /// <param name="currentResult"></param>
        protected void AdvanceLogInProcess(ConditionCodes currentResult)
        {
            if (currentResult == ConditionCodes.DEVICE_LOGIN_IN_PROGRESS)
            {
                if (mLogInProcessListIndex < mLogInProcessList.Count)
                {
                    // The index is bumped before the step runs, so when a step calls back into
                    // this method the next step runs. Steps may call back synchronously, which
                    // nests the calls.
                    mLogInProcessList[mLogInProcessListIndex++].Invoke();
                    return;
                }
                // OK - Continue to the process callback because we've completed all the required log in 
                // checks and were ready for a real login.
            }
            else if (currentResult == ConditionCodes.DEVICE_AUTHENTICATION_BYPASSED)
            {
                // OK - Continue to the process callback because the device authentication was bypassed.
            }
            else
            {
                mInfo.EventManager.GetEvent<SoundRequestEvent>().Publish(new SoundInfo(SoundFiles.AudioFailure));
                mInfo.SetSelectedLanguage(null);
            }

            // Reached on completion, on bypass, or on any failure code. The index is reset and
            // scans are unblocked before the callback, so the callback may start a new login.
            mLogInData.Result = currentResult;
            mLogInProcessListIndex = 0;

            //enable external login requests
            mInfo.EventManager.GetEvent<Events.LogInScanRouteRequestEvent>().Publish(new LogInScanRouteRequest(false, 
                "AbstractLogInStateManager", "AbstractLogInStateManager", null));

            mCallback?.Invoke(mLogInData);
        }


        /// <summary>
        /// Splashes the login banner text.  Can be canceled by the employee.
        /// </summary>
        private void BannerCheck()
        {
            string bannerText = GetBannerText();
            if (!String.IsNullOrWhiteSpace(bannerText))
            {
                Log.Write("Presenting banner to user");
                // The overlay reports false after INACTIVITY_TIMEOUT_SECS (15 s), or when the user
                // cancels. Both end up as DEVICE_TIMEOUT.
                new DialogOverlayVM(bannerText, mInfo, OnBannerResponse, INACTIVITY_TIMEOUT_SECS).Launch();
            }
            else
            {
                AdvanceLogInProcess(ConditionCodes.DEVICE_LOGIN_IN_PROGRESS);
            }
        }

        /// <summary>
        /// Handles the employee's response to the login banner.  Continues the login process if
        /// acknowledged, otherwise cancels it.
        /// </summary>
        private void OnBannerResponse(bool response)
        {
            if (response)
            {
                Log.Write("Banner acknowledged");
                //keep login process going
                AdvanceLogInProcess(ConditionCodes.DEVICE_LOGIN_IN_PROGRESS);
            }
            else
            {
                Log.Write("Banner NOT acknowledged, cancelling login");
                //cancel log in process
                AdvanceLogInProcess(ConditionCodes.DEVICE_TIMEOUT);
            }
        }

        /// <summary>
        /// Start the login process with the hardware interface
        /// </summary>
        private void HwLogIn()
        {
            // Call the attached hardware to log us in.  The hardware may kick us out if it's not ready, 
            // or logged in, etc.
            mHw.LogIn(OnHwLogInResponse);
        }

        /// <summary>
        /// respond to a login response from the hardware
        /// </summary>
        /// <param name="result"></param>
        private void OnHwLogInResponse(ConditionCodes result)
        {
            if (result == ConditionCodes.DEVICE_AUTHENTICATION_BYPASSED)
            {
                // The hardware bypass is recorded, and the login carries on as in progress. With
                // HwLogIn last in the list, this leads to completion.
                mLogInData.HardwareBypassed = true;
                // Cool - Continue to the process callback because the device is being bypassed.
                AdvanceLogInProcess(ConditionCodes.DEVICE_LOGIN_IN_PROGRESS);
            }
            else
            {
                // Anything NOT == OK  aborts the login process.
                AdvanceLogInProcess(result);
            }
        }
    }
}
