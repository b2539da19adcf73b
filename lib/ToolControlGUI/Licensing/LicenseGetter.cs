using System;
using System.IO;
using System.ServiceModel.Security;
using Common;
using ToolControlGUI.ServiceInterface;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.Licensing
{
    /// <summary>
    /// The program's licence: the checked local copy (FileTypes.TcmsLicense) and, through the
    /// service's file channel, a fresh one from the service. A licence is kept only after it
    /// passed <see cref="LicenseFile"/>'s check for this kind of program; one that fails is
    /// never stored nor used.
    /// </summary>
    public class LicenseGetter
    {
        private readonly IFileStreamService mStreamService;
        private readonly GuiTypes mGuiType;

        //---------------------------------------------------------------------------------------------
        /// <param name="streamService">The service's file channel; null to read the local copy only.</param>
        /// <param name="guiType">The kind of program the licence must cover.</param>
        public LicenseGetter(IFileStreamService streamService, GuiTypes guiType)
        {
            mStreamService = streamService;
            mGuiType = guiType;
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>Where the licence is kept.</summary>
        public static string LicenseFilePath => new FileTypesLocator(FileTypes.TcmsLicense).FullPath;

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The local licence, checked now (so an expired one no longer counts); null when there is
        /// none or it fails the check.
        /// </summary>
        public LicenseInfo LicenseInfo
        {
            get
            {
                string path = LicenseFilePath;
                if (!File.Exists(path))
                {
                    Log.Write(Log.Type.Warning, "No licence file at " + path);
                    return null;
                }
                try
                {
                    return LicenseFile.ReadAndCheck(path, mGuiType, DateTime.UtcNow);
                }
                catch (LicenseException ex)
                {
                    Log.Write(Log.Type.Warning, $"Licence {path} rejected: {ex.Message}");
                    return null;
                }
            }
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// Fetches the licence from the service and checks it; a licence that passes replaces the
        /// local copy and is answered, one that fails is dropped and null answered (the local copy
        /// stays). Null also without a file channel or when the service holds no licence
        /// (FileDoesNotExist). Throws UnauthorizedAccessException when the service refuses this
        /// device the licence.
        /// </summary>
        public LicenseInfo ForceGetFromService()
        {
            if (mStreamService == null)
            {
                Log.Write(Log.Type.Warning, "No service file channel to fetch the licence from");
                return null;
            }

            byte[] content;
            try
            {
                content = ServiceOperationWrapper.FaultExceptionToToolControlWrapper(() =>
                {
                    using (Stream stream = mStreamService.PullFile(new WcfFileTransferRequest { Type = FileTypes.TcmsLicense, DownloadFromService = true }))
                    {
                        if (stream == null)
                        {
                            return null;
                        }
                        using (var buffer = new MemoryStream())
                        {
                            stream.CopyTo(buffer);
                            return buffer.ToArray();
                        }
                    }
                });
            }
            catch (ToolControlException ex) when (ex.Condition?.Condition == ConditionCodes.NoPermission ||
                                                  ex.Condition?.Condition == ConditionCodes.ServiceJoinUnauthorized)
            {
                throw new UnauthorizedAccessException("The service refused the licence: " + ex.Condition.LogInfo(), ex);
            }
            catch (SecurityAccessDeniedException ex)
            {
                throw new UnauthorizedAccessException("The service refused the licence: " + ex.Message, ex);
            }
            catch (ToolControlException ex) when (ex.Condition?.Condition == ConditionCodes.FileDoesNotExist)
            {
                Log.Write(Log.Type.Warning, "The service holds no licence for this device: " + ex.Condition.LogInfo());
                return null;
            }

            if (content == null)
            {
                Log.Write(Log.Type.Warning, "The service sent no licence");
                return null;
            }

            LicenseInfo license;
            try
            {
                license = LicenseFile.Check(content, mGuiType, DateTime.UtcNow);
            }
            catch (LicenseException ex)
            {
                Log.Write(Log.Type.Error, "Licence from the service rejected: " + ex.Message);
                return null;
            }

            var locator = new FileTypesLocator(FileTypes.TcmsLicense);
            locator.CreateDirectoryIfDoesNotExist();
            string temporaryPath = locator.FullPath + ".new";
            File.WriteAllBytes(temporaryPath, content);
            File.Copy(temporaryPath, locator.FullPath, true);
            File.Delete(temporaryPath);
            Log.Write("Licence stored: " + license.LogInfo());
            return license;
        }
    }
}
