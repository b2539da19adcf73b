using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlDatabase.Update;
using ToolControlDatabase.Validators;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlSystem;
using ToolControlSystem.Wcf;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    /// <summary>
    /// Converts legacy camera-training data into per-drawer pocket signatures. Call
    /// ConstructModernPocketSignatureList before GetImportedPocketSignaturesFromDrawer, otherwise
    /// the drawer array is still null.
    /// </summary>
    public class Translator
    {
        private readonly MigrationLegacy.LegacyClasses.LegacyData mLegacyData;
        private List<TranslatedPocketSignature>[] mModernSigsByDrawer;

        public Translator(MigrationLegacy.LegacyClasses.LegacyData oldData)
        {
            mLegacyData = oldData;
        }

        public List<TranslatedPocketSignature> GetImportedPocketSignaturesFromDrawer(int drawer)
        {
            // Drawer is 1-based here, so drawer 1 reads slot 0. Values outside 1-14 throw
            // IndexOutOfRangeException.
            return mModernSigsByDrawer[drawer - 1];
        }

        public void ConstructModernPocketSignatureList()
        {
            //init the array of sigs   
            mModernSigsByDrawer = new List<TranslatedPocketSignature>[14];
            // Fourteen drawer slots, matching the 1-14 drawer range accepted below. Each list
            // starts empty, so drawers with no legacy data return an empty list instead of null.
            for (int i = 0; i < 14; i++)
                mModernSigsByDrawer[i] = new List<TranslatedPocketSignature>();

            //group the colors from legacy by region ID
            var groupedColorsByRegion = mLegacyData.ColorList.GroupBy(c => c.ToolRegionId);

            foreach (var colorGroup in groupedColorsByRegion)
            {
                try
                {
                    // Starts as Valid and only gains flags. A region missing any colour set is
                    // marked, and the pocket keeps every flag from all its regions.
                    SignatureStatusStates signatureStatus = SignatureStatusStates.Valid;
                    var groupList = colorGroup.ToList();
                    var targetRegionId = colorGroup.Key;

                    //Find the corresponding ToolRegion
                    var targetRegion = mLegacyData.RegionList.FirstOrDefault(tr => tr.CameraID == targetRegionId);

                    // Regions that have no legacy match, or have a bad camera, pixel count or
                    // pocket ID, are skipped before any of their nullable values are read with
                    // .Value.
                    if (!LegacyToolRegionIsValid(targetRegion, targetRegionId))
                        continue;

                    //If the targetRegion is valid, build the region signature.
                    var regionSig = new RegionSignature()
                    {
                        CameraNumber = targetRegion.Camera.Value + 1,//legacy value was 0 indexed
                        CameraRegionID = targetRegion.CameraID,
                        NumPixels = targetRegion.PixelCount.Value,                        
                        StoredSignatures = new List<ColorSignature>(4),
                        //Note that regionId are not in the colors list.  They are created by cameraboard
                    };

                    //And add the colorsignature of each type present
                    bool addedColorSet1 = AddIfIsValidColorSet(regionSig, groupList, MigrationLegacy.LegacyClasses.ColorSignatureTypes.CANDIDATE_ABSENT, targetRegion);
                    // All three present sets share one flag, so the status cannot tell which of
                    // left, center or right is missing.
                    bool addedColorSet2 = AddIfIsValidColorSet(regionSig, groupList, MigrationLegacy.LegacyClasses.ColorSignatureTypes.CANDIDATE_PRESENT_LEFT, targetRegion);
                    bool addedColorSet3 = AddIfIsValidColorSet(regionSig, groupList, MigrationLegacy.LegacyClasses.ColorSignatureTypes.CANDIDATE_PRESENT_CENTER, targetRegion);
                    bool addedColorSet4 = AddIfIsValidColorSet(regionSig, groupList, MigrationLegacy.LegacyClasses.ColorSignatureTypes.CANDIDATE_PRESENT_RIGHT, targetRegion);

                    //If a set was added, update the corresponding status
                    if (!addedColorSet1)
                        signatureStatus |= SignatureStatusStates.MissingAbsentSigs;
                    if (!addedColorSet2)
                        signatureStatus |= SignatureStatusStates.MissingPresentSigs;
                    if (!addedColorSet3)
                        signatureStatus |= SignatureStatusStates.MissingPresentSigs;
                    if (!addedColorSet4)
                        signatureStatus |= SignatureStatusStates.MissingPresentSigs;

                    //Target the legacy pocket record better target the specific set of ColorSignatures
                    var legacyPocket = mLegacyData.PocketList.FirstOrDefault(lp => lp.PocketID == targetRegion.PocketID);
                    // A region whose pocket or drawer cannot be resolved is dropped entirely. It
                    // is never added to any drawer list.
                    if (legacyPocket == null)
                    {
                        Log.Write(Log.Type.ERROR, $"Could not find legacy pocket for pocketID {targetRegion.PocketID}");
                        continue;
                    }
                    else if (legacyPocket.Drawer <= 0 || legacyPocket.Drawer > 14)
                    {
                        Log.Write(Log.Type.ERROR, $"Invalid drawer {legacyPocket.Drawer} for pocketID {legacyPocket.PocketID}");
                        continue;
                    }

                    // Legacy drawer 1 maps to array slot 0. The range check above keeps this
                    // between 0 and 13.
                    var targetDrawer = legacyPocket.Drawer - 1;//legacy drawer value was 1-based indexed, but the converted date here is 0-indexed

                    //Find or create the correct TranslatedPocketSignature
                    var targetPocketSignature = mModernSigsByDrawer[targetDrawer].FirstOrDefault(mps => mps.Signature.Cache.PocketID == targetRegion.PocketID);
                    // Tolerance and the initial status are taken only from the first region seen
                    // for a pocket. Later regions just add their region and status flags.
                    if (targetPocketSignature == null)
                    {
                        //Tolerance on the legacy system is 5-50 with range of 45.
                        //On the modern system the tolerance will be 25 with increments of 2 above and below 25 for a total range of (25+/-10)
                        //Use this formula to convert the legacy tolerance to a new one which is between 25 and 25 +/- 10
                        int? newTolerance = null;
                        // A null tolerance, or the value 255, skips conversion and leaves
                        // newTolerance null.
                        if(legacyPocket.Tolerance != null && legacyPocket.Tolerance != 255)
                        {
                            if (legacyPocket.Tolerance <= 50 && legacyPocket.Tolerance >= 5)
                            {
                                // Values are clamped to 45 first, then integer division is
                                // applied. For example, 5 gives (5-25)/2 = -10, 35 gives 5, and 50
                                // gives (45-25)/2 = 10. This yields an offset from -10 to 10, not
                                // an absolute tolerance.
                                newTolerance = (Math.Min(legacyPocket.Tolerance.Value, 45) - 25) / 2;
                            }
                            else
                            {
                                Log.Write($"Legacy tolerance {legacyPocket.Tolerance} out of valid range (5-50).  Discarding");
                            }
                        }

                        // The validator is also called when newTolerance is null. A failure is
                        // only logged, and the pocket is still created.
                        bool toleranceIsValid = WcfPocketValidator.ValidateTolerance(newTolerance, targetRegion.PocketID.Value, out ValidationError e);
                        if (!toleranceIsValid)
                        {
                            Log.Write($"Invalid converted tolerance {newTolerance} legacy {legacyPocket.Tolerance}. {targetRegion.LogInfo()}");
                        }

                        // -99 is stored when there is no valid converted tolerance.
                        targetPocketSignature = new TranslatedPocketSignature
                        {
                            Signature = new PocketSignature
                            {
                                Regions = new List<RegionSignature>(),
                                Cache = new PocketDetectionCache(targetRegion.PocketID.Value)
                                {
                                    Tolerance = (toleranceIsValid ? newTolerance : null) ?? -99,
                                }
                            },
                            Status = signatureStatus,
                        };
                        mModernSigsByDrawer[targetDrawer].Add(targetPocketSignature);
                    }

                    targetPocketSignature.Signature.Regions.Add(regionSig);
                    // Statuses are OR-combined, so one region with a missing set flags the whole
                    // pocket.
                    targetPocketSignature.Status |= signatureStatus;

                }
                catch (Exception e)
                {
                    // A failure on one region group is logged and the loop moves on to the
                    // remaining groups.
                    Log.Write(e);
                }
            }
        }

        /// <summary>
        /// Camera must be 0-5 in legacy numbering, which becomes 1-6 after the +1 applied above.
        /// Pixel count must be non-null and non-zero, and the pocket ID must be non-null.
        /// </summary>
        private bool LegacyToolRegionIsValid(MigrationLegacy.LegacyClasses.ToolRegion legacyRegion, int regionId)
        {
            if (legacyRegion == null)
            {
                Log.Write(Log.Type.ERROR, $"Could not find matching toolregion for id {regionId}");
                return false;
            }
            else if (legacyRegion.Camera == null || legacyRegion.Camera < 0 || legacyRegion.Camera > 5)
            {
                Log.Write(Log.Type.ERROR, "ToolRegion invalid camera number (0 indexed) (" + legacyRegion.LogInfo() + ")");
                return false;
            }
            else if (legacyRegion.PixelCount == null || legacyRegion.PixelCount == 0)
            {
                Log.Write(Log.Type.ERROR, "ToolRegion invalid pixel count (" + legacyRegion.LogInfo() + ")");
                return false;
            }
            else if (legacyRegion.PocketID == null)// Pocket.NULL_ID is null, so this is both valid, and necessary to avoid an error
            {
                //if this tool does not have a pocketID, we can't associate it at all with what we are doing
                Log.Write(Log.Type.ERROR, "ToolRegion null pocketID (" + legacyRegion.LogInfo() + ")");
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// A set is added only when exactly 10 colours of the requested type convert. If there are
        /// fewer or more, nothing is added and the method returns false.
        /// </summary>
        private bool AddIfIsValidColorSet(RegionSignature signature, List<MigrationLegacy.LegacyClasses.Color> colorSearchSpace, MigrationLegacy.LegacyClasses.ColorSignatureTypes sigType, MigrationLegacy.LegacyClasses.ToolRegion legacyRegion)
        {
            //Select colorsignature of given type
            var interestingColors = colorSearchSpace.Where(c => c.Type == (int)sigType);
            //Convert legacy to modern format
            var modernSigSet = LegacyToModernColorSignature(interestingColors);
            //Check count == 10 (colordata count) which means we converted all of the supposed colors (we got all of them)
            if (modernSigSet.Colors.Count() != 10)
            {
                Log.Write(Log.Type.ERROR, $"{legacyRegion.LogInfo()} {sigType} color signature count was {modernSigSet.Colors.Count()} %sum {modernSigSet.Colors.Sum(c => c.Percent)}.  Should be 10.");
                //If not, return false
                return false;
            }
            //Add modern sig to regionsignature and return true
            signature.StoredSignatures.Add(modernSigSet);
            return true;
        }

        private static ColorData LegacyToModernColor(MigrationLegacy.LegacyClasses.Color legacy)
        {
            // The casts truncate to byte, and .Value throws when any legacy field is null. The
            // caller's catch then drops the whole region group.
            return new ColorData((byte)legacy.Hue.Value, (byte)legacy.Saturation.Value, (byte)legacy.Intensity.Value, (byte)legacy.Amount.Value);
        }

        private static ColorSignature LegacyToModernColorSignature(IEnumerable<MigrationLegacy.LegacyClasses.Color> legacyColors)
        {
            return new ColorSignature()
            {
                Colors = legacyColors.Select(lc => LegacyToModernColor(lc)).OrderByDescending(c => c.Percent).ToList()
            };
        }
    }
}
