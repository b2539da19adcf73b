using ToolControlDevice.ServiceInterface;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using System;
using System.IO;

namespace ToolControlDevice.FileManagement
{
	/// <summary>
	/// This class is used to download the device key from the Container
	/// </summary>
	public class DeviceKeyGetter
	{
		private const FileTypes mType = FileTypes.DeviceKey;
		public static void DownloadFromService(ToolControlSystem.Interfaces.IFileStreamService streamInterface)
		{
			try
			{
				if (File.Exists(GetFilePath()))
				{
					Common.Log.Write("Already exists");
				}
				else
				{
					Common.Log.Write("Downloading");
					DeviceFileTransferrer.PerformFileTransferRequest(GetRequest(true),streamInterface);
				}
			}
			catch (ToolControlException)
			{
				throw;
			}
			catch (Exception ex)
			{
				Common.Log.Write(ex);
				throw new ToolControlException(new ConditionInfo(ConditionCodes.Exception, ConditionLocations.ErrorLoadingDeviceKey));
			}
		}
		public static void Delete()
		{
			try
			{
				System.IO.File.Delete(GetFilePath());
			}
			catch (Exception ex)
			{
				Common.Log.Write(ex);
				throw new ToolControlException(new ConditionInfo(ConditionCodes.Exception, ConditionLocations.DeviceKeyDeleteFailure));
			}
		}
		#region - Private Methods -
		private static string GetFilePath()
		{
			FileTypesLocator filepath = new FileTypesLocator(mType);
			return filepath.FullPath;
		}
		private static WcfFileTransferRequest GetRequest(bool downloadFromService = false)
		{
			return new WcfFileTransferRequest
			{
				Type = mType,
				DownloadFromService = downloadFromService
			};
		}
		#endregion
	}
}
