/*
 * Imports legacy drawer training for drawers 1 to 14. For each drawer it checks the aligned and
 * unaligned foam files, the training flags, the pixel spacing and the translated pocket
 * signatures. Unless the run only checks, it then copies the files into device storage and writes
 * signatures, tool data and drawer training marks in one database transaction. ImportTrainingData
 * drives the loop, and CheckForValidDrawerImportData builds a per-drawer result that carries
 * pockets and pixel spacing into ImportValidDrawerData. Every file copy and signature in one run
 * shares a single UTC time stamp, and the run returns one status line per drawer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Transactions;
using Common;
using MigrationLegacy.LegacyClasses;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using ToolControlGUI.Tools;
using ToolControlOperations.FileTransfer;
using ToolControlOperations.FoamFiles;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using Log = Common.Log;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    public static class LegacyTrainingImporter
    {
        // The pixel spacing default will differ slightly for training drawers with slightly different foam thicknesses
        // Therefore defaults are provided in a list
        private static float[] mPixelSpacingDefaultValues = { 42.977f, 39.871f, 37.199f, 34.855f, 30.906f, 27.777f, 25.246f, 22.438f };
        /// <summary>
        /// Carries one drawer's check results from CheckForValidDrawerImportData into
        /// ImportValidDrawerData and then into the summary text; ImportValidDrawerData may
        /// overwrite ImportStatus with an error.
        /// </summary>
        public class LegacyDrawerImportDataValidationResults
        {
            public int DrawerNumber;
            public bool IsValidForImport;
            public string ImportStatus;
            public bool HasAnyDrawerData;
            /// <summary>
            /// Set only when every earlier check for the drawer has passed, and holds just the
            /// tool-type items of the aligned foam file; otherwise it stays null.
            /// </summary>
            public List<FoamFileItem> PocketsFromFoamFile;
            /// <summary>
            /// Set only when both foam files exist, either from the supplied list (kept even when
            /// it fails the range check) or from the default table.
            /// </summary>
            public float PixelsPerFidSpacing;
        }

        /// <summary>
        /// Returns a newline-joined summary such as "Drawer 1: Success". Passing executeImport as
        /// false runs only the checks, with no file copies and no database writes. A null
        /// pixelSpacingData makes every drawer fall back to the built-in defaults.
        /// </summary>
        public static string ImportTrainingData(LegacyData legacyData, List<float> pixelSpacingData, IDeviceInfo info, 
            string alignedFoamFileDirectory, string unAlignedFoamFileDirectory, string trainedDrawerImageDirectory,
            bool executeImport = true)
        {
            var translator = new Translator(legacyData);
            // Called once, before the per-drawer loop; each drawer's check then asks this same
            // translator for that drawer's signatures.
            translator.ConstructModernPocketSignatureList();

            // One UTC stamp is shared by every copied file name and every imported signature's
            // TimeUpdated in this run.
            var timeStamp = DateTime.UtcNow;

            // Both arrays hold 14 entries, indexed by drawerNumber - 1, matching the 1 to 14 loop
            // below.
            var hasDrawerData = new[] { false, false, false, false, false, false, false, false, false, false, false, false, false, false };
            var statuses = new string[14];

            for (int drawerNumber = 1; drawerNumber <= 14; drawerNumber++)
            {
                try
                {
                    // Determine if drawer is valid for import
                    Log.Write($"Attempting legacy import for drawer {drawerNumber}");
                    
                    // Validation runs first and its result object is handed to the import, so the
                    // import never re-reads the foam file or the legacy data.
                    var validationResults = CheckForValidDrawerImportData(drawerNumber, legacyData, translator, pixelSpacingData,
                        alignedFoamFileDirectory, unAlignedFoamFileDirectory, trainedDrawerImageDirectory, timeStamp);

                    hasDrawerData[drawerNumber - 1] = validationResults.HasAnyDrawerData;

                    // The import runs only when the drawer passed its checks and this is not a
                    // check-only run.
                    if (validationResults.IsValidForImport & executeImport)
                        ImportValidDrawerData(validationResults, alignedFoamFileDirectory, unAlignedFoamFileDirectory,
                            trainedDrawerImageDirectory, info, timeStamp);

                    // The status is read after the import, so a database or file error set by
                    // ImportValidDrawerData replaces the validation message in the summary.
                    statuses[drawerNumber - 1] = validationResults.ImportStatus;
                }
                catch (Exception er)
                {
                    // An exception is logged and the loop goes on to the next drawer; that
                    // drawer's status stays null and shows as an empty text after its label.
                    Log.Write(er);
                }
            }

            // Finds the last drawer that had any foam file; this gives -1 when none did, so
            // Take(0) returns an empty summary.
            var resultIndex = Array.FindLastIndex(hasDrawerData, t => t);

            // Drawers before the last one with data are all listed. For example, if only drawers 1
            // and 3 had foam files, resultIndex is 2 and lines for drawers 1, 2 and 3 are
            // returned.
            return string.Join("\n", statuses.Take(resultIndex + 1).Select((t, index) => $"{GUIStrings.Drawer} {index + 1}: {t}"));
        }

        /// <summary>
        /// Runs each check in turn and never throws: any exception marks the drawer invalid with a
        /// generic error. Most failing checks overwrite importStatusMessage, so the message set
        /// last is the one reported.
        /// </summary>
        public static LegacyDrawerImportDataValidationResults CheckForValidDrawerImportData(int drawerNumber,
            LegacyData legacyData, Translator translator, List<float> pixelSpacingData,
              string alignedFoamFileDirectory, string unAlignedFoamFileDirectory, string trainedDrawerImageDirectory,
            DateTime timeStamp)
        {
            var resultVM = new LegacyDrawerImportDataValidationResults {DrawerNumber = drawerNumber};

            var isValidData = true;
            var importStatusMessage = string.Empty;
            try
            {
                Log.Write($"Checking for valid legacy import for drawer {drawerNumber}");

                // Check that foam files exist for the drawer
                var unAlignedFileExists = ImportedFoamFileExists(unAlignedFoamFileDirectory, drawerNumber);
                var alignedFileExists = ImportedFoamFileExists(alignedFoamFileDirectory, drawerNumber);
                // Having either foam file counts as drawer data for the summary length, even when
                // the other file is missing.
                if (unAlignedFileExists || alignedFileExists)
                {
                    resultVM.HasAnyDrawerData = true;

                    // If only one file is missing, the message names that one; when both are
                    // missing, the else branch reports a plain missing foam file.
                    if (!unAlignedFileExists)
                    {
                        importStatusMessage = GUIStrings.ItemNotFound + " - " + GUIStrings.FoamFile + " (unaligned)";
                        Log.Write($"No unaligned foam file.  Not attempting drawer import");
                    }

                    if (!alignedFileExists)
                    {
                        importStatusMessage = GUIStrings.ItemNotFound + " - " + GUIStrings.FoamFile + " (aligned)";
                        Log.Write($"No aligned foam file.  Not attempting drawer import");
                    }
                }
                else
                {
                    importStatusMessage = GUIStrings.ItemNotFound + " - " + GUIStrings.FoamFile;
                    Log.Write($"No foam files detected.  No drawer import");
                }

                // To mark this drawer as valid for import,
                // we must have good foam files, good drawer training data, and valid signatures for each file
                if (alignedFileExists && unAlignedFileExists)
                {
                    // Check for good foam files
                    var foamFile = ParseFoamFile(GetImportedFoamFilePath(alignedFoamFileDirectory, drawerNumber));
                    // A null foam file only clears isValidData here; the pockets are read from it
                    // further down only while isValidData is still true, so the null is never
                    // dereferenced.
                    if (foamFile == null)
                    {
                        isValidData = false;
                        importStatusMessage = GUIStrings.Error + ": " + GUIStrings.FoamFile;
                        Log.Write($"Foam file contained errors. \nDrawer {drawerNumber} invalid for import.");
                    }

                    // Check for good drawer training data
                    var drawerTraining = legacyData.DrawerTrainedDataList.FirstOrDefault(dtd => dtd.DrawerID == drawerNumber);
                    // The drawer's legacy training is looked up by DrawerID equal to the 1-based
                    // drawer number.
                    if (drawerTraining == null)
                    {
                        isValidData = false;
                        importStatusMessage = GUIStrings.Error + ": " + GUIStrings.UntrainedDrawer;
                        Log.Write($"No drawer training data found. \nDrawer {drawerNumber} invalid for import.");
                    }
                    else
                    {
                        Log.Write($"Drawer training data: Cameras {drawerTraining.CamerasTrained} " +
                                  $"Absent {drawerTraining.AbsentSigTrained} Present {drawerTraining.PresentSigTrained}");
                        // Camera training and present-signature training are both required, while
                        // the absent-signature flag is only logged.
                        if (!drawerTraining.CamerasTrained || !drawerTraining.PresentSigTrained)
                        {
                            isValidData = false;
                            importStatusMessage = GUIStrings.Error + ": " + GUIStrings.UntrainedDrawer;
                            Log.Write($"Training flags incomplete. \nDrawer {drawerNumber} invalid for import.");
                        }
                    }

                    // Check for PixelSpacing is present
                    if (pixelSpacingData != null)
                    {
                        var pixelSpacingCount = pixelSpacingData.Count;
                        // The list is indexed by drawerNumber - 1, so drawer 5 needs at least 5
                        // entries; a shorter list marks this drawer invalid.
                        if (pixelSpacingCount < drawerNumber)
                        {
                            Log.Write($"Only provided {pixelSpacingCount} pixelSpacingData.\nDrawer {drawerNumber} invalid for import.");
                            importStatusMessage = GUIStrings.Initializing + " "+GUIStrings.Error+" - "
                                                  +GUIStrings.RetrainDrawer;
                            isValidData = false;
                        }
                        else
                        {
                            var pixelSpacing = pixelSpacingData[drawerNumber - 1];
                            // Values from 18 to 50 inclusive pass. A value such as 55 marks the
                            // drawer invalid, yet it is still stored on the result.
                            if (pixelSpacing < 18 || pixelSpacing > 50)
                            {
                                Log.Write($"Provided PixelsPerFidSpacing {pixelSpacing} did not pass sanity check (18-50).\nDrawer {drawerNumber} invalid for import.");
                                importStatusMessage = GUIStrings.Data + " " + GUIStrings.Error + " - " + GUIStrings.RetrainDrawer;
                                isValidData = false;
                            }
                            resultVM.PixelsPerFidSpacing = pixelSpacing;
                        }
                    }
                    else
                    {
                        // This will be a problem for devices upgrading from .061 to .062
                        var defaultIndex = drawerNumber > mPixelSpacingDefaultValues.Length 
                            ? mPixelSpacingDefaultValues.Length-1
                            : drawerNumber-1;
                        // Drawers past the end of the eight-entry table reuse the last entry. For
                        // example, drawer 10 gets index min(10, 8) - 1 = 7, which is 22.438, and
                        // the log names drawer 8.
                        resultVM.PixelsPerFidSpacing = mPixelSpacingDefaultValues[defaultIndex];
                        Log.Write(Log.Type.Warning, $"No pixel spacing data provided, using default value " +
                                                    $"for drawer {defaultIndex + 1} of {resultVM.PixelsPerFidSpacing:0.000}");
                    }

                    // Pocket signatures are matched only when all earlier checks passed, which
                    // also guarantees foamFile is not null here.
                    if (isValidData)
                    {
                        // Get pocket signatures from foam file and determine if they are valid
                        var translatedSignatures = translator.GetImportedPocketSignaturesFromDrawer(drawerNumber);

                        // Only tool-type foam items are kept, and these are the pockets later
                        // written to the database.
                        resultVM.PocketsFromFoamFile = foamFile.FoamItems.Where(fi => fi.IsToolType()).ToList();

                        // Every failing pocket is collected with its status so that the final
                        // message can list or summarise them.
                        var badSignatures = new List<(FoamFileItem item, SignatureStatusStates status)>();
                        foreach (var item in resultVM.PocketsFromFoamFile)
                        {
                            // The foam item's S number is turned into the legacy pocket ID that
                            // the legacy pocket, signature and tool lists are keyed by.
                            var legacyPocketId = ConvertSNumberToLegacyPocketID(item.SNumber, drawerNumber);

                            var legacyMatch = legacyData.PocketList.FirstOrDefault(lp => lp.PocketID == legacyPocketId);
                            if (legacyMatch == null)
                            {
                                importStatusMessage = GUIStrings.Error+": "+GUIStrings.Importing + " - " + 
                                    GUIStrings.Pockets;
                                Log.Write($"No legacy pocket match found for {item.LogInfo()}. " +
                                          $"\nDrawer {drawerNumber} invalid for import.");
                                isValidData = false;
                                badSignatures.Add((item, SignatureStatusStates.CompletelyMissing));
                                // A pocket with no legacy record skips the signature and tool
                                // lookups, since they are keyed by the same ID.
                                continue;
                            }

                            // Signatures are matched by the pocket ID stored in their cache, not
                            // by position in the list.
                            var translatedSignature = translatedSignatures.FirstOrDefault(ts => ts.Signature.Cache.PocketID == legacyPocketId);
                            if (translatedSignature == null)
                            {
                                importStatusMessage = GUIStrings.Error + ": " + GUIStrings.Importing + " - " + GUIStrings.Signature;
                                Log.Write($"No legacy signature match found for {item.LogInfo()}. \nDrawer {drawerNumber} invalid for import.");
                                isValidData = false;
                                badSignatures.Add((item, SignatureStatusStates.CompletelyMissing));
                            }
                            else
                            {
                                var sigStatus = translatedSignature.Status;
                                // Any status other than Valid fails the whole drawer and records
                                // that status for the message.
                                if (sigStatus != SignatureStatusStates.Valid)
                                {
                                    isValidData = false;
                                    badSignatures.Add((item, translatedSignature.Status));
                                }
                                else
                                {
                                    // The valid signature is stored on the foam item as a
                                    // serialized full signature stamped with this run's time,
                                    // ready for the database insert.
                                    item.ImportedSignature = new WcfPocketSignature
                                    {
                                        PocketID = legacyPocketId,
                                        TrainingType = PocketTrainingTypes.FullSignature,
                                        Signature = SignatureSerializer.SerializeToString(translatedSignature.Signature),
                                        TimeUpdated = timeStamp
                                    };

                                    // The cached tolerance is copied only when it is not -99;
                                    // otherwise ImportedTolerance is left as it was.
                                    if (translatedSignature.Signature.Cache.Tolerance != -99)
                                        item.ImportedTolerance = translatedSignature.Signature.Cache.Tolerance;

                                    // Get tool data
                                    var legacyTool = legacyData.ToolList.FirstOrDefault(lt => lt.PocketID == legacyPocketId);
                                    // A pocket without a legacy tool still imports its signature,
                                    // but no tool data is attached.
                                    if (legacyTool != null)
                                    {
                                        var toolData = TranslateLegacyToolData(legacyTool);

                                        // We don't allow negative numbers in new dbtype, so say they are null instead
                                        if (toolData.ColorTag < 0)
                                        {
                                            // A negative color tag becomes null instead of being
                                            // written.
                                            Log.Write($"Clearing negative color tag from tool in pocket {legacyPocketId}");
                                            toolData.ColorTag = null;
                                        }
                                        item.ImportedToolData = toolData;
                                    }
                                }
                            }
                        }

                        if (isValidData)
                        {
                            // A missing archive image still counts as success, but the status
                            // notes that no image was found.
                            if (!ImportedTrainedDrawerImageExists(trainedDrawerImageDirectory, drawerNumber))
                            {
                                importStatusMessage = GUIStrings.Success + " - " + GUIStrings.No + " " +
                                                      GUIStrings.ArchiveImage;
                                Log.Write(Log.Type.Warning, $"Did not find imported trained drawer image for drawer {drawerNumber}");
                            }
                            else
                                importStatusMessage = GUIStrings.Success ?? "";
                        }
                        else
                        {
                            if (badSignatures.Count > 0)
                            {
                                // More than five failures collapse into one line by OR-ing their
                                // statuses together; five or fewer get one tab-indented line each,
                                // showing the status, part number and description.
                                if (badSignatures.Count > 5)
                                {
                                    var statusSummary = SignatureStatusStates.Valid;
                                    badSignatures.ForEach(me => statusSummary |= me.status);

                                    importStatusMessage = $"{GUIStrings.Error}: {GUIStrings.Importing} - " +
                                              $"{GUIStrings.Pockets} {statusSummary}";
                                }
                                else
                                {
                                    importStatusMessage = string.Join("\n", badSignatures.Select(me =>
                                        $"\t{me.status}: {me.item.PartNumber} {me.item.Description}"));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception er)
            {
                // Any exception during the checks ends with an invalid drawer and only the generic
                // error text.
                isValidData = false;
                importStatusMessage = GUIStrings.Error;
                Log.Write(er);
            }

            // Both fields are written once at the end, so the result reflects the final state of
            // every check.
            resultVM.IsValidForImport = isValidData;
            resultVM.ImportStatus = importStatusMessage;

            return resultVM;
        }

        /// <summary>
        /// Copies both foam files, scales the pocket silhouettes and writes the drawer to the
        /// database. If that write does not finish but the unaligned file was found, it instead
        /// copies the drawer's foam file into the unaligned foam file location. Errors are written
        /// into drawerData.ImportStatus instead of being thrown.
        /// </summary>
        private static void ImportValidDrawerData(LegacyDrawerImportDataValidationResults drawerData, 
            string alignedFoamFileDirectory, string unAlignedFoamFileDirectory, string trainedDrawerImageDirectory,
            IDeviceInfo info, DateTime timeStamp)
        {
            try
            {
                var drawerNumber = drawerData.DrawerNumber;
                var importWasCompleted = false;
                Log.Write($"Attempting legacy import for drawer {drawerData.DrawerNumber}");

                // The unaligned file is copied first and its result kept, because it also decides
                // the fallback copy further down.
                var unAlignedFileExists = MoveImportedFoamFile(unAlignedFoamFileDirectory, drawerNumber, 
                    info.Device.SerialNumber, timeStamp, false);

                // The single & makes the aligned copy run even when the unaligned copy failed; it
                // binds tighter than &&, so both copies must succeed and the drawer must be valid.
                if (MoveImportedFoamFile(alignedFoamFileDirectory, drawerNumber, info.Device.SerialNumber,
                        timeStamp, true) & unAlignedFileExists && drawerData.IsValidForImport)
                {
                    // One scale factor, derived from the drawer's pixel spacing, is applied to
                    // every pocket silhouette before the insert.
                    var silScaleFactor = SilStretcher.GetPixelsPerFoamPoint(drawerData.PixelsPerFidSpacing);
                    drawerData.PocketsFromFoamFile.ForEach(fi => fi.Silhouette.PixelsPerPoint = silScaleFactor);
                    Log.Write($"Calculated roi scale factor for drawer {drawerNumber}: {silScaleFactor} " +
                              $"from provided pixel spacing {drawerData.PixelsPerFidSpacing}");

                    try
                    {
                        // The database insert comes before the archive image copy, so a failed
                        // insert leaves that image uncopied.
                        InsertTranslatedLegacyInformation(drawerNumber, drawerData.PocketsFromFoamFile, info);

                        // A missing archive image is only logged and does not stop the import from
                        // counting as complete.
                        if (!MoveImportedTrainedDrawerImage(trainedDrawerImageDirectory, drawerNumber,
                            info.Device.SerialNumber, timeStamp))
                            Log.Write(Log.Type.Warning, $"Did not find imported trained drawer image for drawer {drawerNumber}");

                        Log.Write($"Successfully imported drawer {drawerNumber}");
                        // Set only after the insert succeeded; otherwise the fallback copy below
                        // runs.
                        importWasCompleted = true;
                    }
                    catch (Exception ex)
                    {
                        // A database failure overwrites the validation status, which the summary
                        // then reports for this drawer.
                        drawerData.ImportStatus = GUIStrings.Error + ": " + GUIStrings.Importing + " - " + GUIStrings.Database;
                        Log.Write(ex);
                    }
                }

                // The fallback runs on any incomplete import, whether from a missing aligned file,
                // an invalid drawer or a failed insert, but only when the unaligned file was
                // found.
                if (!importWasCompleted && unAlignedFileExists)
                {
                    // Both locators use the drawer number and serial number with no time stamp;
                    // the source is the FoamFile type and the target is the UnalignedFoamFile
                    // type.
                    var targetLocator = new FileTypesLocator(new WcfFileTransferRequest()
                    {
                        Type = FileTypes.UnalignedFoamFile,
                        TypeIndex = drawerNumber,
                        SerialNumber = info.Device.SerialNumber,
                        DownloadFromService = false
                    });

                    var sourceLocator = new FileTypesLocator(new WcfFileTransferRequest()
                    {
                        Type = FileTypes.FoamFile,
                        TypeIndex = drawerNumber,
                        SerialNumber = info.Device.SerialNumber,
                        DownloadFromService = false
                    });

                    // The copy happens only if the FoamFile-type file exists; its directory is
                    // created first, and an existing target file is overwritten.
                    if (File.Exists(sourceLocator.FullPath))
                    {
                        if (!Directory.Exists(targetLocator.Directory))
                            Directory.CreateDirectory(targetLocator.Directory);

                        File.Copy(sourceLocator.FullPath, targetLocator.FullPath, true);

                        Log.Write($"Copied foam file into NewFoamFiles folder for drawer {drawerNumber}");
                    }
                }
            }
            catch (Exception er)
            {
                // Any file or other error overwrites the drawer's status with an import error.
                drawerData.ImportStatus = GUIStrings.Error + ": " + GUIStrings.Importing;
                Log.Write(er);
            }

        }
        /// <summary>
        /// Builds the legacy pocket ID by joining a drawer prefix and the S number as text. For
        /// example, drawer 3 with S number 5 gives "3" + "5" = 35. Drawer 12 gives a prefix of (12
        /// - 9) * 10 = 30, so the ID is "30" + "5" = 305. Drawer 0 uses the prefix 100.
        /// </summary>
        private static int ConvertSNumberToLegacyPocketID(int sNumber, int drawer)
        {
            // Handle special cases of pocket number
            // In new databases, drawer 0 is its own record.  In old databases, loner is part of drawer 0 with 1XX pocket numbers
            // Some old tdatabases also used the 2X0 numbers for loner slot.  All other drawers > 10 don't have the 0 in front of the tenth's column 
            int tensColumn;
            if (drawer == 0)
                tensColumn = 100;
            else if (drawer > 10)
                tensColumn = (drawer - 9) * 10;
            else
                tensColumn = drawer;

            // int.Parse on the joined text can throw if the result is too large for an int; that
            // exception is caught by the drawer check's handler.
            return int.Parse(tensColumn + sNumber.ToString());
        }

        /// <summary>
        /// Returns null when any foam item has a Condition set, after logging each condition's
        /// display string, so a single bad item rejects the whole file.
        /// </summary>
        private static ParsedFoamFile ParseFoamFile(string foamFilePath)
        {
            var parsedFoam = FoamFileParser.ParseFoamFile(foamFilePath);

            var badItems = parsedFoam.FoamItems.Where(fi => fi.Condition != null).ToList();
            if (badItems.Count > 0)
            {
                Log.Write(string.Join("\n", badItems.Select(er => er.Condition.DisplayString())));
                return null;
            }

            return parsedFoam;
        }

        private static string GetImportedTrainedDrawerImagePath(string sourceFileDirectory, int drawerNumber)
        {
            // The archive image source has the fixed name Drawer{n}WrongTool.jpg inside the given
            // directory.
            return Path.Combine(sourceFileDirectory, $"Drawer{drawerNumber}WrongTool.jpg");
        }

        private static bool ImportedTrainedDrawerImageExists(string sourceFileDirectory, int drawerNumber)
        {
            var trainedDrawerPath = GetImportedTrainedDrawerImagePath(sourceFileDirectory, drawerNumber);
            // This is the same existence test as the one used when copying the image, so the check
            // and the copy agree on which file is meant.
            return File.Exists(Path.Combine(sourceFileDirectory, trainedDrawerPath));
        }

        /// <summary>
        /// Copies the image instead of moving it, so the source stays in place. The target is the
        /// time-stamped WrongToolImage location for this drawer, and an existing target is
        /// overwritten. Returns false when there is no source image.
        /// </summary>
        private static bool MoveImportedTrainedDrawerImage(string sourceFileDirectory, int drawerNumber, 
            string deviceSerialNumber, DateTime timeStamp)
        {
            var sourcePath = GetImportedTrainedDrawerImagePath(sourceFileDirectory, drawerNumber);
            if (File.Exists(Path.Combine(sourceFileDirectory, sourcePath)))
            {
                Log.Write($"Found imported trained drawer image for drawer {drawerNumber}");

                var locator = new FileTypesLocator(new WcfFileTransferRequest
                {
                    Type = FileTypes.WrongToolImage,
                    TypeIndex = drawerNumber,
                    SerialNumber = deviceSerialNumber,
                    DownloadFromService = false,
                    TimeStampTicks = timeStamp.Ticks
                });

                if (!Directory.Exists(locator.Directory))
                    Directory.CreateDirectory(locator.Directory);

                File.Copy(sourcePath, locator.FullPath, true);
                return true;
            }

            return false;
        }

        private static string GetImportedFoamFilePath(string sourceFileDirectory, int drawerNumber)
        {
            // Aligned and unaligned foam files share the name drawer{n}.txt and differ only by
            // directory.
            return Path.Combine(sourceFileDirectory, $"drawer{drawerNumber}.txt");
        }

        private static bool ImportedFoamFileExists(string sourceFileDirectory, int drawerNumber)
        {
            var alignedFoamPath = GetImportedFoamFilePath(sourceFileDirectory, drawerNumber);
            return File.Exists(Path.Combine(sourceFileDirectory, alignedFoamPath));
        }

        /// <summary>
        /// Copies the foam file instead of moving it; the aligned file goes to the AlignedFoamFile
        /// type and the unaligned file to the FoamFile type, each under this run's time stamp. The
        /// target directory is created if needed, an existing target is overwritten, and the method
        /// returns false when the source is absent.
        /// </summary>
        private static bool MoveImportedFoamFile(string sourceFileDirectory, int drawerNumber,
            string deviceSerialNumber, DateTime timeStamp, bool isAlignedFoamFile)
        {
            var sourcePath = GetImportedFoamFilePath(sourceFileDirectory, drawerNumber);
            if (File.Exists(Path.Combine(sourceFileDirectory, sourcePath)))
            {
                Log.Write($"Found imported {(isAlignedFoamFile ? "aligned" : "unaligned")} foam file for drawer {drawerNumber}");

                var locator = new FileTypesLocator(new WcfFileTransferRequest
                {
                    Type = isAlignedFoamFile ? FileTypes.AlignedFoamFile : FileTypes.FoamFile,
                    TypeIndex = drawerNumber,
                    SerialNumber = deviceSerialNumber,
                    DownloadFromService = false,
                    TimeStampTicks = timeStamp.Ticks
                });

                if (!Directory.Exists(locator.Directory))
                    Directory.CreateDirectory(locator.Directory);

                File.Copy(sourcePath, locator.FullPath, true);
                return true;
            }

            return false;
        }

        private static void InsertTranslatedLegacyInformation(int drawerNumber, List<FoamFileItem> foamItems, IDeviceInfo info)
        {
            // Signatures, tool updates and drawer flags share one transaction; if anything throws
            // before Complete, the scope is disposed without completing and none of the changes
            // are kept.
            using (var scope = new TransactionScope())
            {
                using (var connection = DalFactory.GetDbConnection(info.DbConnectionString))
                {
                    // The connection is opened inside the scope so that its work belongs to the
                    // transaction.
                    connection.Open();

                    // Every write in this insert is logged under the current employee and one UTC
                    // time.
                    var logInfo = new LogInfo(connection, info.CurrentEmployee.Id, DateTime.UtcNow);

                    // Now we have good pockets that match foam pockets, we need to:
                    // 1. Import the signatures (makes it trained at this point)
                    // 2. Import the tool data (if any)
                    var toolUpdater = new DeviceDrawerTrainingUpdater(foamItems.Select(i => (i, -1)).ToList(),
                        new List<FoamFileItem>(), drawerNumber, info.DeviceLocation.Id, info.UserDefinedFieldCache, false);
                    // Each foam item is passed paired with -1, together with an empty second list.
                    // The updater writes the signatures and gathers the tool changes that are
                    // applied next.
                    toolUpdater.ManageUpdate(logInfo);

                    // We manage the tool updates here, since we need to do it in the same transaction
                    var updateLocalToolsLogic = new ToolChangeLocalUpdater(toolUpdater.ToolUpdatesNeeded, info.EventInfo, info.UserDefinedFieldCache);
                    // The tool changes gathered by the drawer updater are applied here, on the
                    // same log info and inside the same transaction.
                    updateLocalToolsLogic.Execute(logInfo);

                    // Mark cameras trained and signature trained
                    var drawerDb = new DrawerDataDb(connection);
                    var drawerData = drawerDb.GetByDrawerNumber(drawerNumber);
                    // A drawer with no record is created with both training marks set; an existing
                    // one has the same marks set and is then updated.
                    if (drawerData == null)
                    {
                        drawerData = new WcfDrawerData(drawerNumber);
                        drawerData.CameraTrainingCompleted();
                        drawerData.FullSignatureTrainingCompleted();
                        drawerDb.Add(drawerData);
                    }
                    else
                    {
                        drawerData.CameraTrainingCompleted();
                        drawerData.FullSignatureTrainingCompleted();
                        drawerDb.Update(drawerData);
                    }
                }

                // Reached only when every step above succeeded without throwing, which commits all
                // of the drawer's changes together.
                scope.Complete();
            }
        }

        /// <summary>
        /// Builds a WcfTool in which only the part (UserDefined01), description (UserDefined02),
        /// color tag and tag come from the legacy tool. The numeric fields are set to -1, the flag
        /// to false, the weight to 1, and the height and other optional values to null.
        /// </summary>
        private static WcfTool TranslateLegacyToolData(Tool legacyTool)
        {
            var left = -1;
            var left1 = false;
            var top = -1;
            var width = -1;
            var height = -1;
            var total = -1;
            string part = legacyTool.UserDefined01,
                desc = legacyTool.UserDefined02;
            var trainedHeight = (decimal?)null;
            var trainedWeight = 1m;
            var colorTag = legacyTool.ColorTag;
            var tag = legacyTool.Tag;

            return new WcfTool(left, left1, top, width,
                height, total, null, null,
                null, null,
                part, desc, trainedWeight, trainedHeight, colorTag, tag);
        }
    }
}
