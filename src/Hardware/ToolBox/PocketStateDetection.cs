/*
 * Decides whether a tool pocket is empty, holds its tool, or holds something else by comparing
 * camera color signatures with stored ones. FindPocketDetectedState walks each saved region,
 * merges tag candidates across regions, and passes each region's reported colors to
 * CalculateRegionScore. That method scores them with CalculateSignatureMatchScore against stored
 * signature 0 (absent) and the later present signatures. Region scores accumulate in a
 * PocketScoreData as pixel-weighted sums and minima, and CalculateScoresAndDetectedState turns
 * them into a state that may then be relaxed to NoData. Every step appends to one text log exposed
 * by LogInfo.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ToolControlDevice.Hardware.CameraBoard;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox
{
    /// <summary>
    /// Pocket present/absent detection logic
    /// </summary>
    public class PocketStateDetection
    {
        /// <summary>
        /// Hue window searched in stored signature 0 for the backing color; hues use a circular
        /// scale of 128 steps, as the wrap at 64 in the match code shows.
        /// </summary>
        private const int MIN_BACKING_HUE = 12;
        private const int MAX_BACKING_HUE = 30;
        /// <summary>
        /// Backing hue used when stored signature 0 has no color inside the window.
        /// </summary>
        private const int DEFAULT_BACKING_HUE = 20;
        private const int MAX_SCORE = 100;
        /// <summary>
        /// Sets the slot count of DetectionScore.Present, so a region can be scored against at most
        /// three present signatures.
        /// </summary>
        private const int MAX_PRESENT_SCORES = 3;
        /// <summary>
        /// A tag must be counted more than this many times across all regions before it can be
        /// reported.
        /// </summary>
        public const int MIN_TAG_COUNT = 50;

        /// <summary>
        /// Each call appends here and nothing in this class clears it, so one instance keeps the
        /// text of every pocket it has evaluated.
        /// </summary>
        private readonly StringBuilder mLogInfo;
        public string LogInfo => mLogInfo.ToString();

        private void AppendLogInfo(string text) { mLogInfo.AppendLine(text); }

        /// <summary>
        /// Default sizing of 50 regions and 25 pockets gives an initial capacity of 50*700 + 26*200
        /// = 40200 characters.
        /// </summary>
        public PocketStateDetection() : this(50, 25) { }

        public PocketStateDetection(int regionCount, int pocketCount)
        {
            //Allocate roughly as much space in a pocket log as we would for the StatusBits log
            //Empirical data on a 3 region pocket shows about 700 chars per region + 200 per pocket
            mLogInfo = new StringBuilder((regionCount * 700) + ((pocketCount + 1) * 200));
        }

        /// <summary>
        /// Determines whether a pocket was detected as Absent, Present, or Wrong. Uses logic supporting multiple present tools.
        /// Note: All input scores use SignatureData object Scores (0-100) where 100 is an exact match.
        /// </summary>
        /// <param name="savedPocketSignature">The pocket saved to the db </param>
        /// <param name="detectionData">detection summary data</param>
        /// <param name="numCameras">The number of Cameras in this pocket</param>
        /// <param name="pocketScore">Provides detail about the score calculation</param>
        /// <returns>detected state of THE pocket</returns>
        public PocketDetectionData FindPocketDetectedState(PocketSignature savedPocketSignature, ToolDetectionSummaryData detectionData, int numCameras, bool enableZoomIdTags, out PocketScoreData pocketScore)
        {                        
            // State starts as NoData and ColorTag as null until they are set below.
            PocketDetectionData detectionResult = new PocketDetectionData();

            AppendLogInfo($"\nPocket: {savedPocketSignature.Cache.PocketID}/{savedPocketSignature.Cache.PartNumber}\n");
            AppendLogInfo($"Tolerance: {savedPocketSignature.Cache.Tolerance}");

            // The accumulator must exist before the region loop, since the loop adds to it and
            // indexes its arrays, which are sized from the pocket signature and the camera count.
            pocketScore = new PocketScoreData(savedPocketSignature, numCameras);

            List<TagCandidate> allTags = new List<TagCandidate>();

            foreach (var savedRegion in savedPocketSignature.Regions)
            {
                AppendLogInfo($"Region {savedRegion.CameraRegionID}; nPixels = {savedRegion.NumPixels}; camera = {savedRegion.CameraNumber}");

                // Matched by CameraRegionID; a missing or null Signatures list gives null, which
                // the scorer records as a partial read.
                var detectedRegionData = detectionData.Signatures?.FirstOrDefault(sig => sig.CameraRegionID == savedRegion.CameraRegionID);

                var tagRegionData = detectionData.TagData?.FirstOrDefault(td => td.CameraRegionId == savedRegion.CameraRegionID);
                if (tagRegionData != null)
                {
                    string tagInfo = tagRegionData.LogInfoHex();
                    if (!String.IsNullOrEmpty(tagInfo))
                    {
                        AppendLogInfo("Tags " + tagInfo);
                    }

                    // Merges candidates with a positive count by Code across regions: the first
                    // reported object for a code is stored in allTags and later counts for that
                    // code are added to its Count, e.g. 30 in one region and 40 in another give
                    // 70.
                    foreach (var reportedTag in tagRegionData.TagCandidates.Where(tagData => tagData.Count > 0))
                    {
                        TagCandidate existingTag = allTags.FirstOrDefault(tc => tc.Code == reportedTag.Code);
                        if (existingTag != null)
                        {
                            existingTag.Count += reportedTag.Count;
                        }
                        else
                        {
                            allTags.Add(reportedTag);
                        }
                    }
                }

                // A failure while scoring one region marks the whole pocket fatal, but the loop
                // still logs and scores the remaining regions.
                try
                {
                    AddRegionScoreToPocketScoreData(pocketScore, savedRegion, detectedRegionData);
                }
                catch (Exception ex)
                {
                    //Any exception means there is a bug here
                    //This try/catch is defensive even though it masks any bug here
                    Log.Write(ex);
                    // FatalError makes CalculateScoresAndDetectedState return Wrong and also skips
                    // the NoData relaxation below.
                    pocketScore.FatalError = true;
                }
            }

            if (allTags.Count > 0)
            {
                if (enableZoomIdTags)
                {
                    // Highest count first; the top tag wins only with more than MIN_TAG_COUNT hits
                    // and more than twice the runner-up, e.g. 120 against 55 is chosen (120 > 110)
                    // but 100 against 55 is not.
                    List<TagCandidate> sortedTags = allTags.OrderByDescending(tc => tc.Count).ToList();

                    if (sortedTags[0].Count > MIN_TAG_COUNT 
                        && (sortedTags.Count == 1 || sortedTags[0].Count > sortedTags[1].Count * 2))
                    {
                        detectionResult.ColorTag = sortedTags[0].Code;
                    }
                }
                else
                {
                    // Tags were seen but are only logged, and ColorTag stays null.
                    AppendLogInfo("WARNING : ZoomID not enabled, tag data not attached");
                }
            }

            // Must run after every region has been added, since the minima and weighted sums are
            // only final then.
            var state = pocketScore.CalculateScoresAndDetectedState();

            // Logged after the calculation, because the disqualification flags and final scores
            // are set by it.
            LogPocketScoreSummary(pocketScore);                        

            //We want to be strict about reporting false negatives
            //If this is the case, set it to ambigious so the operation just ignores the detected state.
            if (state == DetectedState.Wrong && !pocketScore.FatalError)
            {
                // Wrong stays Wrong only when no camera scored more than one region and the saved
                // pocket has at most one region per camera; otherwise it becomes NoData, e.g. two
                // scored regions on camera 1 give ViewedRegions[0] = 2 and NoData.
                bool allSingleViews = !pocketScore.ViewedRegions.Any(r => r > 1);
                if (allSingleViews)
                {
                    // Also counts saved regions per camera, so a layout with two regions on one
                    // camera yields NoData even when only one of them was scored.
                    for (int i = 0; i < pocketScore.ViewedRegions.Length; i++)
                    {
                        // ViewedRegions is filled with CameraNumber-1, so index i holds the
                        // one-based camera number i+1.
                        if (savedPocketSignature.Regions.Count(r => r.CameraNumber == i + 1) > 1)
                        {
                            allSingleViews = false;
                        }
                    }
                }

                if (!allSingleViews)
                {
                    state = DetectedState.NoData;
                }
            }

            detectionResult.State = state;
            // Partial is set whenever any region was missing or partial, independent of the state.
            detectionResult.Partial = pocketScore.Partial;

            AppendLogInfo(detectionResult.LogInfo());
            return detectionResult;
        }

        private void LogPocketScoreSummary(PocketScoreData pocketScore)
        {
            // With no scored pixels every score is still zero, so only this line is logged.
            if (pocketScore.TotalDetectedPixels == 0)
            {
                AppendLogInfo("No detected pixels");
                return;
            }

            AppendLogInfo($"Detected pixels = {pocketScore.TotalDetectedPixels}");
            // Index i is the position after the absent signature, i.e. stored signature i+1.
            for (int i = 0; i < pocketScore.DisqualifiedPresentScores.Length; i++)
            {
                if (pocketScore.DisqualifiedPresentScores[i])
                {
                    AppendLogInfo($"Present {i} disqualified");
                }
            }
            // PresentScore is the best non-disqualified weighted average; BestPresentScoreIndex
            // stays 0 when none qualified.
            AppendLogInfo($"Absent {pocketScore.AbsentScore} Max present/index = {pocketScore.PresentScore}/{pocketScore.BestPresentScoreIndex}");
        }

        //Processing for all calculation states if this is a region we should add in
        private void AddRegionScoreToPocketScoreData(PocketScoreData pocketScore, 
            RegionSignature savedRegionSignature, SignatureData reportedRegionScore)
        {
            // Missing region data marks the pocket partial and adds no pixels, so the other
            // regions alone decide the weighted averages.
            if (reportedRegionScore == null)
            {
                AppendLogInfo("No data");
                pocketScore.Partial = true;
                return;
            }

            // A partial read is handled like missing data: flagged, logged and left out of every
            // sum.
            if (reportedRegionScore.Partial)
            {
                //Bug 19346, we see partial frames in a complete read, need to account for normal frame rejection
                AppendLogInfo("Partial ROI");
                pocketScore.Partial = true;
                return;
            }

            // This count comes from the region's own signature, while the score arrays were sized
            // from the pocket-wide count.
            int numStoredPresentSignatures = savedRegionSignature.StoredPresentSignatureCount();

            // CameraNumber is one-based; a number outside 1..numCameras throws, which the caller
            // turns into FatalError.
            pocketScore.ViewedRegions[savedRegionSignature.CameraNumber-1]++;

            //We always score against all signatures (tool and backing colors)
            DetectionScore score = CalculateRegionScore(savedRegionSignature, reportedRegionScore, 
                MIN_BACKING_HUE, MAX_BACKING_HUE);

            // Only regions with more pixels than a quarter of the average region size feed the
            // minima, so a small region with a poor score cannot disqualify a signature.
            if (savedRegionSignature.NumPixels > pocketScore.MinDisqualifyingRegionPixelCount)
            {
                //Legacy behavior keeps track of the minimum scores for the disqualifier algorithm
                pocketScore.MinAbsentScore = Math.Min(pocketScore.MinAbsentScore, score.Absent);
                for (int presentIndex = 0; presentIndex < numStoredPresentSignatures; presentIndex++)
                {
                    pocketScore.MinPresentScores[presentIndex] = Math.Min(pocketScore.MinPresentScores[presentIndex], score.Present[presentIndex]);
                }
            }

            // A region whose reported colors are all zero still adds its pixels here with scores
            // of 0, pulling every weighted average down and, if it is large enough, driving the
            // minima to 0.
            pocketScore.TotalDetectedPixels += savedRegionSignature.NumPixels;
            // Pixel weighting, e.g. a 300-pixel region scoring 90 and a 100-pixel region scoring
            // 50 sum to 32000, which over 400 pixels averages 80.
            pocketScore.WeightedAbsentScore += (score.Absent * savedRegionSignature.NumPixels);
            for (int presentIndex = 0; presentIndex < numStoredPresentSignatures; presentIndex++)
            {
                pocketScore.WeightedPresentScores[presentIndex] += (score.Present[presentIndex] * savedRegionSignature.NumPixels);
            }
        }

        private DetectionScore CalculateRegionScore(RegionSignature savedRegionSig, 
            SignatureData reportedSig, int minBackingHue = MIN_BACKING_HUE, int maxBackingHue = MAX_BACKING_HUE)
        {
            // A fresh score has Absent 0 and every present slot 0, which is what an empty reported
            // region returns.
            DetectionScore score = new DetectionScore();

            if (!reportedSig.Colors.Any(c => c.Percent != 0))
            {
                AppendLogInfo("No region data");
                return score;
            }

            // Stored signature 0 is scored as the absent signature; signatures from index 1 onward
            // are scored as present signatures.
            var currentAdjustedSignature = savedRegionSig.StoredSignatures[0].Colors;
            // Backing hue is the hue of the largest-percent color in signature 0 within
            // [minBackingHue, maxBackingHue], else DEFAULT_BACKING_HUE.
            int backingHue =currentAdjustedSignature.Where(c => minBackingHue <= c.Hue && c.Hue <= maxBackingHue)
                                    .OrderByDescending(c => c.Percent)?.FirstOrDefault()?.Hue ?? DEFAULT_BACKING_HUE;

            score.Absent = CalculateSignatureMatchScore(currentAdjustedSignature, reportedSig.Colors, backingHue);

            int presentIndex = 0;
            // Present slot i-1 receives the score against stored signature i.
            for (int i = 1; i < savedRegionSig.StoredSignatures.Count; i++)
            {
                score.Present[presentIndex++] = CalculateSignatureMatchScore(savedRegionSig.StoredSignatures[i].Colors, reportedSig.Colors, backingHue);
            }

            AppendLogInfo(LogSignatures(savedRegionSig, reportedSig, score));

            return score;
        }

        /// <summary>
        /// Candidate pairing of color IndexA from the first list with color IndexB from the second,
        /// holding their match factor of 1 minus the mismatch.
        /// </summary>
        private class ColorMatches
        {
            public int IndexA;
            public int IndexB;
            public double MaxMatchFactor;

            public ColorMatches(int indexA, int indexB, double matchFactor)
            {
                this.IndexA = indexA;
                this.IndexB = indexB;
                this.MaxMatchFactor = matchFactor;
            }
        }

        /// <summary>
        /// Returns 0-100 from how much color weight can be paired between the two lists; an empty
        /// list against a non-empty one scores 0, and two empty lists score 100.
        /// </summary>
        public static int CalculateSignatureMatchScore(List<ColorData> sigA, List<ColorData> sigB, int backingHue)
        {
            // Zero and negative percents are dropped, so every index below refers to the filtered
            // lists A and B.
            var A = sigA.Where(c => c.Percent > 0).ToList();
            var B = sigB.Where(c => c.Percent > 0).ToList();

            var valuesA = new List<double>();
            var sumA = A.Sum(c => c.Percent);
            // Normalizes to fractions, e.g. percents 60 and 20 become 0.75 and 0.25; the else
            // branch is reached only for an empty list and yields an empty list.
            if (sumA > 0)
            {
                valuesA = A.Select(c => (double)c.Percent / sumA).ToList();
            }
            else
            {
                valuesA = A.Select(c => 0.0).ToList();
            }

            var valuesB = new List<double>(); 
            var sumB = B.Sum(c => c.Percent);
            if (sumB > 0)
            {
                valuesB = B.Select(c => (double)c.Percent / sumB).ToList();
            }
            else
            {
                valuesB = B.Select(c => 0.0).ToList();
            }

            //Do a pairwise comparison between all color values on each input side
            //For each color pair (i, j) we calculate a mismatch factor, which we then use
            //to pair the colors
            List<ColorMatches> pairings = new List<ColorMatches>();

            for (int i = 0; i < A.Count; i++)
            {
                ColorData a = A[i];

                for (int j = 0; j < B.Count; j++)
                {
                    ColorData b = B[j];

                    // Hue difference wraps on the 128-step circle, e.g. hues 5 and 120 differ by
                    // 115, which becomes 13.
                    int hueDif = Math.Abs(a.Hue - b.Hue);
                    if (hueDif > 64)
                    {
                        hueDif = 128 - hueDif;
                    }
                    // Hue mismatch is the difference squared over 320, so it stays below 1 only up
                    // to a difference of 17 (289/320 is about 0.90, while 18 gives 1.01).
                    double hue = (double)hueDif * hueDif * 0.003125;
                    // For each color this takes the smaller of saturation*8 and 256 - intensity,
                    // then the larger over the two colors, so it is small only when both colors
                    // are weakly saturated or very bright.
                    var order = Math.Max(Math.Min(a.Saturation * 8, 256 - a.Intensity), Math.Min(b.Saturation * 8, 256 - b.Intensity));
                    // Divided by 5120, this stays below 1 only for values up to 71; such colors
                    // can pair regardless of hue, because the smaller of the two mismatches is
                    // used.
                    var saturationAndIntensity = order * order * 0.0001953125;

                    var mismatch = Math.Min(hue, saturationAndIntensity);
                    // Only pairs with a mismatch below 1 become candidates, e.g. a hue difference
                    // of 4 gives 16/320 = 0.05 and a match factor of 0.95.
                    if (mismatch < 1.0)
                    {
                        pairings.Add(new ColorMatches(i, j, 1.0 - mismatch)); //Convert to match for easier implementation
                    }
                }
            }


            //Sort by greatest match
            //Ties go to the pairing with the larger transferable amount
            //The concept here is to match up "like to like"
            for (int pairingIndex = 0; pairingIndex < pairings.Count; pairingIndex++)
            {
                double maxMatchFactor = 0;
                double check = 0;
                int matchIndex = pairingIndex;

                // Selection-sort step: finds the remaining pairing with the highest factor,
                // breaking ties by the larger amount still unmatched on both sides, using amounts
                // already reduced by earlier transfers.
                for (int i = pairingIndex; i < pairings.Count; i++)
                {
                    if (pairings[i].MaxMatchFactor > maxMatchFactor
                        || (pairings[i].MaxMatchFactor == maxMatchFactor && Math.Min(valuesA[pairings[i].IndexA], valuesB[pairings[i].IndexB]) > check))
                    {
                        maxMatchFactor = pairings[i].MaxMatchFactor;
                        check = Math.Min(valuesA[pairings[i].IndexA], valuesB[pairings[i].IndexB]);
                        matchIndex = i;
                    }
                }
                // Swapping the chosen pairing into place means later passes search only pairings
                // not yet used.
                ColorMatches temp = pairings[pairingIndex];
                pairings[pairingIndex] = pairings[matchIndex];
                pairings[matchIndex] = temp;

                // Removes min(remaining A, remaining B) times the factor from both colors, e.g.
                // 0.6 and 0.5 at factor 0.95 remove 0.475 and leave 0.125 and 0.025; a color can
                // take part in several pairings until its amount is used up.
                double amountToTransfer = Math.Min(valuesA[pairings[pairingIndex].IndexA], valuesB[pairings[pairingIndex].IndexB]) * pairings[pairingIndex].MaxMatchFactor;

                valuesA[pairings[pairingIndex].IndexA] -= amountToTransfer;
                valuesB[pairings[pairingIndex].IndexB] -= amountToTransfer;
            }

            //Weight the unmatched remainder of colors close to the backing hue more heavily
            for (int i = 0; i < A.Count; i++)
            {
                // Leftover near the backing hue counts up to double: the preference is 1 -
                // diff²/80, so it is 1 at a difference of 0, 0.2 at 8 and 0 from 9 on.
                int hueDif = Math.Abs(A[i].Hue - backingHue);
                if (hueDif > 64)
                {
                    hueDif = 128 - hueDif;
                }
                double preferenceScore = Math.Max(0, 1.0 - hueDif * hueDif * 0.0125);
                valuesA[i] += preferenceScore * valuesA[i];
            }

            // Same weighting for the second list, so unmatched backing color on either side lowers
            // the score.
            for (int j = 0; j < B.Count; j++)
            {
                int hueDif = Math.Abs(B[j].Hue - backingHue);
                if (hueDif > 64)
                {
                    hueDif = 128 - hueDif;
                }
                double preferenceScore = Math.Max(0, 1.0 - hueDif * hueDif * 0.0125);
                valuesB[j] += preferenceScore * valuesB[j];
            }

            // The score is 1 minus the larger leftover, clamped at 0 and truncated, e.g. leftovers
            // 0.2125 and 0.012 give 78 from 78.75.
            double totalSumA = valuesA.Sum(c => c);
            double totalSumB = valuesB.Sum(c => c);
            //Return the compared percentage
            return (int)(Math.Max(0.0, 1.0 - Math.Max(totalSumA, totalSumB)) * 100);
        }

        /// <summary>
        /// Builds one block with the reported colors as percent, hue, saturation and intensity,
        /// then each stored signature with its score, index 0 labelled Absent and the others
        /// Present.
        /// </summary>
        private string LogSignatures(RegionSignature savedRegionSignature, SignatureData reportedSignature, DetectionScore score)
        {
            StringBuilder log = new StringBuilder();

            log.Append($"Cur sig(P,H,S,I):");
            log.Append(String.Join("; ", reportedSignature.Colors.Select(c => $"{c.Percent},{c.Hue},{c.Saturation},{c.Intensity}")));

            for (int i = 0; i < savedRegionSignature.StoredSignatures.Count; i++)
            {
                if (i == 0)
                {
                    log.Append($"\nAbsent = {score.Absent}; Sig:");
                }
                else
                {
                    log.Append($"\nPresent = {score.Present[i - 1]}; Sig:");
                }

                log.Append(String.Join("; ", savedRegionSignature.StoredSignatures[i].Colors.Select(c => $"{c.Percent},{c.Hue},{c.Saturation},{c.Intensity}")));
            }
            return log.ToString();
        }

        public class DetectionScore
        {
            public int Absent;
            /// <summary>
            /// Unfilled slots stay 0.
            /// </summary>
            public int[] Present = new int[MAX_PRESENT_SCORES];
        }

        public class PocketScoreData
        {
            private const int MAX_SCORE = 100;
            /// <summary>
            /// Margin required between the present and absent scores when choosing a state.
            /// </summary>
            private const int MIN_SCORE_DIFFERENCE = 5;

            public int TotalDetectedPixels; // Pixels we detected tools in (not necessarily all pixels on camera)
            public int MinDisqualifyingRegionPixelCount;  //Regions with fewer pixels than this do not count toward the minimum scores

            public int AbsentScore;
            public int PresentScore;
            public int BestPresentScoreIndex;

            /// <summary>
            /// These start at MAX_SCORE so the first qualifying region sets them; if no region
            /// qualifies they stay 100 and nothing is disqualified.
            /// </summary>
            public int MinAbsentScore;
            public int WeightedAbsentScore;  //Weighted scores based on how many pixels were in a region
            public int[] MinPresentScores;    
            public int[] WeightedPresentScores; 
            /// <summary>
            /// Number of scored regions per camera, indexed by CameraNumber - 1.
            /// </summary>
            public int[] ViewedRegions;

            public bool[] DisqualifiedPresentScores;
            public int Tolerance;
            public bool FatalError;
            public bool Partial;

            public PocketScoreData(PocketSignature pocket, int numCameras)
            {
                FatalError = false;
                TotalDetectedPixels = 0;
                AbsentScore = 0;  
                PresentScore = 0;
                BestPresentScoreIndex = 0;
                Partial = false;

                // The pocket-wide present count sizes every per-signature array; the threshold
                // below averages region pixels with integer division and then takes a quarter,
                // e.g. 1000, 1200 and 900 pixels give 3100/3 = 1033 and a threshold of 258.
                int numStoredPresentSignatures = pocket.GetNumStoredPresentSignatures();

                //Legacy system disqualifies regions with very few pixels to try and guard against partially hidden regions providing false data
                MinDisqualifyingRegionPixelCount = (int)Math.Round(0.25 * (pocket.Regions.Sum(r => r.NumPixels) / pocket.Regions.Count));

                //Only compare the minimum once all regions have been counted
                MinAbsentScore = MAX_SCORE; 
                MinPresentScores = new int[numStoredPresentSignatures]; 
                for (int i = 0; i < MinPresentScores.Length; ++i)
                {
                    MinPresentScores[i] = MAX_SCORE; 
                }

                //Pixel weighting
                WeightedAbsentScore = 0;
                WeightedPresentScores = new int[numStoredPresentSignatures]; 
                DisqualifiedPresentScores = new bool[numStoredPresentSignatures]; 

                // One counter per camera; FindPocketDetectedState relies on index i meaning camera
                // i+1.
                ViewedRegions = new int[numCameras];

                // For example, a modern tolerance of 10 becomes 45.
                Tolerance = ConvertModernToleranceToLegacyTolerance(pocket.Cache.Tolerance);
            }

            private int ConvertModernToleranceToLegacyTolerance(int modernTolerance)
            {
                return modernTolerance * 2 + 25;
            }

            public DetectedState CalculateScoresAndDetectedState()
            {
                // Returns Wrong before any score is computed, leaving AbsentScore and PresentScore
                // at 0.
                if (FatalError)
                {
                    return DetectedState.Wrong;
                }

                // Reached when no region got past the missing and partial checks, or when every
                // scored region had zero pixels.
                if (TotalDetectedPixels == 0)
                {
                    return DetectedState.NoData;
                }

                //Calculate the weighted scores, disqualifying scores whose minimum region score is too low
                if (MinAbsentScore > (MAX_SCORE - Tolerance*2))
                {
                    // The bar is 100 - 2*Tolerance, so with Tolerance 45 the minimum region score
                    // must exceed 10; otherwise AbsentScore is forced to 0.
                    AbsentScore = (int)Math.Round(WeightedAbsentScore / (double)TotalDetectedPixels);
                }
                else
                {
                    AbsentScore = 0;
                }

                // Picks the best qualifying present signature; ties keep the lower index, and a
                // weighted sum of 0 never replaces the index.
                int maxWeightedPresentScore = 0;
                for (int i = 0; i < WeightedPresentScores.Length; i++)
                {
                    if (MinPresentScores[i] > (MAX_SCORE - Tolerance*2))
                    {
                        if (WeightedPresentScores[i] > maxWeightedPresentScore)
                        {
                            maxWeightedPresentScore = WeightedPresentScores[i];
                            BestPresentScoreIndex = i;
                        }
                    }
                    else
                    {
                        // Disqualified signatures are only flagged for the log and never compete.
                        DisqualifiedPresentScores[i] = true;
                    }
                }
                // Divides the weighted sum back to a 0-100 average; the result is 0 when every
                // signature was disqualified.
                PresentScore = (int)Math.Round(maxWeightedPresentScore / (double)TotalDetectedPixels);

                return ScoresToDetectedState();
            }

            private DetectedState ScoresToDetectedState()
            {
                // Present needs more than 5 points over absent and a score above 100 - Tolerance;
                // with Tolerance 45, present 80 against absent 70 gives Present, but present 80
                // against absent 76 fails the margin.
                if(PresentScore > AbsentScore + MIN_SCORE_DIFFERENCE && (MAX_SCORE - PresentScore) < Tolerance)
                {
                    return DetectedState.Present;
                }
                else if(AbsentScore >= PresentScore + MIN_SCORE_DIFFERENCE && (MAX_SCORE - AbsentScore) < Tolerance)
                {
                    // Absent needs a margin of at least 5 (>=), one point looser than the present
                    // test, plus a score above 100 - Tolerance.
                    return DetectedState.Absent;
                }
                else
                {
                    // Any other combination, including two high scores close together, is Wrong.
                    return DetectedState.Wrong;
                }
            }
        }

        public class PocketDetectionData
        {
            /// <summary>
            /// Stays NoData until FindPocketDetectedState assigns the computed state.
            /// </summary>
            public DetectedState State = DetectedState.NoData;
            public bool Partial;
            public int? ColorTag;

            /// <summary>
            /// The tag code is written in hexadecimal, and only when one was chosen.
            /// </summary>
            public string LogInfo() => $"Toolstate = {State} {(ColorTag != null ? ColorTag.Value.ToString("X") : string.Empty)} {(Partial ? " (Partial)" : string.Empty)}";
        }

        public enum DetectedState
        {
            Present,
            Absent,
            Wrong,
            NoData
        }
    }
}
