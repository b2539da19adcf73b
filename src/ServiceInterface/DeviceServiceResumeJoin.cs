using System.Data.Common;
using ToolControlDatabase.Update;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.ServiceInterface {
    public static class DeviceServiceResumeJoin {
        /// <summary>
        ///     Overwrites the saved join credentails already on this device
        /// </summary>
        /// <param name="joinInfo">The device parameters to overwrite with</param>
        /// <param name="dbConnection">The db connection to overwrite with</param>
        public static void StoreCredentialsForRestart(JoinServiceInfo joinInfo, DbConnection dbConnection) {
            var parametersDb = new DeviceParametersDb(dbConnection);
            // The service address, port and HTTPS flag share the single ServiceSecureCredentials
            // parameter, with the URL as its value.
            parametersDb.UpdateSingleParameter(ParameterNamesDevice.ServiceSecureCredentials, joinInfo.ServiceURL,
                servicePort: joinInfo.ServicePort, secureCredentialsBoolean: joinInfo.UseHttps);
            // A badge credential takes precedence; the user name is stored only when no badge
            // credential is set. The credential type is stored in the port slot of this parameter.
            parametersDb.UpdateSingleParameter(ParameterNamesDevice.ResumeJoinCredentialsToken,
                joinInfo.BadgeCredential ?? joinInfo.UserNameCredential, servicePort: joinInfo.CredentialType);
            parametersDb.UpdateSingleParameter(ParameterNamesDevice.ResumeJoinCredentialsToken2,
                joinInfo.HashedUserLogin);
        }

        /// <summary>
        ///     Store credentials for an initial device connect that does not require a DLL restart.
        ///     This method does not touch passwords/usernames as they are not being sent/used in the connection process
        /// </summary>
        /// <param name="joinInfo">Information from the service</param>
        /// <param name="dbConnection">The db connection for the device</param>
        public static void StoreCredentialsForConnect(JoinServiceInfo joinInfo, DbConnection dbConnection) {
            var parametersDb = new DeviceParametersDb(dbConnection);

            // Only the address, port and HTTPS flag are saved here; the credential fields of
            // joinInfo are not stored.
            parametersDb.UpdateSingleParameter(ParameterNamesDevice.ServiceSecureCredentials, joinInfo.ServiceURL,
                servicePort: joinInfo.ServicePort, secureCredentialsBoolean: joinInfo.UseHttps);

            // Marks the device as enrolled through the boolean slot, with no value.
            parametersDb.UpdateSingleParameter(ParameterNamesDevice.DeviceEnrolled, null,
                secureCredentialsBoolean: true);

            //Clear resume join tokens as they are no long valid
            ClearResumeTokens(parametersDb);
        }

        /// <summary>
        ///     Clear out properties storing the creentials for forcing a device DLL restart.
        /// </summary>
        /// <param name="dbConnection">The db connection that the parameters are found in</param>
        /// <param name="deviceParameters">
        ///     This parameter is necessary in the case of restoring an older version as the after restore
        ///     folder will not have a reference to these parameters, so they need to be set manually.
        /// </param>        
        public static void ClearRestartCredentials(DbConnection dbConnection, WcfDeviceParameters deviceParameters) {
            // Both the passed-in parameters object and the stored parameters are cleared, so
            // neither of them keeps the old service address.
            var parametersDb = new DeviceParametersDb(dbConnection);

            #region Device Parameters Db Clear

            deviceParameters.ServiceUrl = null;
            // A port of -1 marks the port as unset.
            deviceParameters.ServicePort = -1;
            deviceParameters.ServiceUseHttps = false;

            parametersDb.UpdateSingleParameter(ParameterNamesDevice.ServiceSecureCredentials, null);

            ClearResumeTokens(parametersDb, deviceParameters);

            #endregion

        }

        /// <summary>
        /// When deviceParameters is null, only the stored parameters are cleared.
        /// StoreCredentialsForConnect relies on this, since it has no parameters object.
        /// </summary>
        private static void ClearResumeTokens(DeviceParametersDb parametersDb,
            WcfDeviceParameters deviceParameters = null) {
            if (deviceParameters != null) {
                deviceParameters.ResumeJoinServiceToken = null;
                deviceParameters.ResumeJoinServiceCredentialType = null;
            }

            // The credential type lives in the port slot, so the port is cleared together with the
            // token.
            parametersDb.UpdateSingleParameter(ParameterNamesDevice.ResumeJoinCredentialsToken, null, servicePort: null);

            if (deviceParameters != null) {
                deviceParameters.ResumeJoinServiceToken2 = null;
            }
            parametersDb.UpdateSingleParameter(ParameterNamesDevice.ResumeJoinCredentialsToken2, null);
        }
    }
}
