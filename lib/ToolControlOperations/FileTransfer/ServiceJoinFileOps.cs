using System;
using System.Globalization;
using System.Text.RegularExpressions;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.FileTransfer
{
    /// <summary>
    /// The files a device writes while it merges into a service (in the SvcJoinDownloadToHost
    /// folder, emptied at each start): the kits exported before the local tables are replaced,
    /// "kitDataNoPockets.csv" for the kits without a pocket and "kitDataDS{drawer}_{sNumber}.csv"
    /// for the kit in each pocket.
    /// </summary>
    public static class ServiceJoinFileOps
    {
        public const string KitExportNoPocketsFileName = "kitDataNoPockets.csv";
        private const string KIT_EXPORT_POCKETS_PREFIX = "kitDataDS";

        private static readonly Regex PocketsFileName = new Regex(@"^kitDataDS(?<drawer>\d+)_(?<sNumber>\d+)$", RegexOptions.CultureInvariant);

        //---------------------------------------------------------------------------------------------
        /// <summary>The file of the kits without a pocket.</summary>
        public static FileTypesLocator GetKitExportNoPocketsFileTypesLocator()
        {
            return new FileTypesLocator(new WcfFileTransferRequest { Type = FileTypes.SvcJoinDownloadToHost, FileName = KitExportNoPocketsFileName });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>The file of the kit in the pocket of that drawer and foam s-number.</summary>
        public static FileTypesLocator GetKitExportPocketsFileTypesLocator(int drawer, int sNumber)
        {
            return new FileTypesLocator(new WcfFileTransferRequest
            {
                Type = FileTypes.SvcJoinDownloadToHost,
                FileName = string.Format(CultureInfo.InvariantCulture, "{0}{1}_{2}.csv", KIT_EXPORT_POCKETS_PREFIX, drawer, sNumber)
            });
        }

        //---------------------------------------------------------------------------------------------
        /// <summary>
        /// The drawer and s-number (DrawerNum) a pocket kit file was named from, given its name
        /// without extension; throws FormatException for any other name.
        /// </summary>
        public static (int Drawer, int DrawerNum) ExtractInfoFromKitExportPocketsFileName(string fileNameWithoutExtension)
        {
            Match match = PocketsFileName.Match(fileNameWithoutExtension ?? string.Empty);
            if (!match.Success)
            {
                throw new FormatException($"'{fileNameWithoutExtension}' is not a pocket kit export file name");
            }
            return (int.Parse(match.Groups["drawer"].Value, CultureInfo.InvariantCulture),
                    int.Parse(match.Groups["sNumber"].Value, CultureInfo.InvariantCulture));
        }
    }
}
