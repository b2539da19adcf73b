using System;
using System.IO;
using System.Text;
using ToolControlOperations.FileTransfer;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.FileManagement
{
    /// <summary>
    /// Keeps the signature an employee gives at the end of a session as a file for the service:
    /// one file a session, named by the device's serial number and the session id.
    /// </summary>
    public static class EmployeeSignatureMaker
    {
        private const string EXTENSION = ".sig";

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Writes the signature (as given, UTF-8) to the EmployeeSignature folder as
        /// "serial_session.sig", replacing a file of that session, and returns the request that
        /// uploads it (the caller queues it).
        /// </summary>
        public static WcfFileTransferRequest Save(string signature, string serialNumber, int sessionId)
        {
            if (signature == null)
            {
                throw new ArgumentNullException(nameof(signature));
            }
            if (string.IsNullOrWhiteSpace(serialNumber))
            {
                throw new ArgumentException("A signature file needs the device's serial number", nameof(serialNumber));
            }
            var request = new WcfFileTransferRequest
            {
                Type = FileTypes.EmployeeSignature,
                SerialNumber = serialNumber,
                TypeIndex = sessionId,
                FileName = $"{serialNumber}_{sessionId}{EXTENSION}",
                DownloadFromService = false
            };
            request.Validate();
            var locator = new FileTypesLocator(request);
            locator.CreateDirectoryIfDoesNotExist();
            File.WriteAllText(locator.FullPath, signature, new UTF8Encoding(false));
            return request;
        }
    }
}
