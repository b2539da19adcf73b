using System;
using System.Collections.Generic;
using System.Linq;

using ToolControlOperations.FoamFiles;
using ToolControlSystem;
using ToolControlDevice.Hardware.Toolbox.DrawerTraining;
using ToolControlSystem.Enums;

namespace ToolControlDevice.Hardware.Toolbox.DrawerTraining
{
    public static class RegionSlicer
    {
        public const int VIEW_LIMIT_EXTRA_PIXEL_MARGIN = 1;

        public static List<AssignedSilData> SliceAndAssignRegions(SilData sil, List<CameraViewData> cameraViews, int maxVerticalSize)
        {
            var assigned = new List<AssignedSilData>();

            // STEP-1: Check if a full silhouette can fit into one camera view
            var twoCompleteViewsFitting = cameraViews.Where(v => DoesSilFitCompletelyInCameraView(sil, v, pixelMargin: VIEW_LIMIT_EXTRA_PIXEL_MARGIN)).ToList();
            if (twoCompleteViewsFitting.Count == 1)
            {
                assigned.Add(new AssignedSilData(sil, twoCompleteViewsFitting.First().CameraNumber));
            }
            // Multiple camera views can accomodate this silhouette -> take closest one to the centerline
            else if (twoCompleteViewsFitting.Count > 1)
            {
                CameraViewData closestView = null;
                int minDistance = int.MaxValue;
                foreach (var v in twoCompleteViewsFitting)
                {
                    int dist = SilCenterDistanceFromViewCenter(sil, v);
                    // Strict less-than keeps the earliest view in list order when two distances
                    // tie.
                    if (dist < minDistance)
                    {
                        minDistance = dist;
                        closestView = v;
                    }
                }
                assigned.Add(new AssignedSilData(sil, closestView.CameraNumber));
            }
            // No camera can fit this fully -> we need a split operation
            else
            {
                // Split going left to right
                var leftMostIdx = cameraViews.Where(v => IsLeftSideOfSilInCameraView(sil, v, pixelMargin: VIEW_LIMIT_EXTRA_PIXEL_MARGIN)).Max(lv => lv.CameraNumber);
                var rightMostIdx = cameraViews.Where(v => IsRightSideOfSilInCameraView(sil, v, pixelMargin: VIEW_LIMIT_EXTRA_PIXEL_MARGIN)).Min(lv => lv.CameraNumber);
                var remainder = sil;
                // The loop runs once per border between the camera holding the left edge and the
                // camera holding the right edge, cutting the remainder at each border in turn.
                for (int idx = leftMostIdx; idx < rightMostIdx; idx++)
                {
                    // Cameras are taken as ordered left to right, with CameraNumber equal to list
                    // position plus one, so positions idx-1 and idx are cameras idx and idx+1. The
                    // cut sits midway between the left view's right limit and the right view's
                    // left limit, e.g. 640 and 600 give 620.
                    var split = (cameraViews[idx - 1].RightLimit + cameraViews[idx].LeftLimit) / 2;
                    var res = SilSplitter.HorizontalSplit(remainder, split);
                    // We have two non-null splits => first one is qualified for addition
                    if (res.Count == 2)
                    {
                        // The left piece goes to camera idx, the left camera of this border.
                        assigned.Add(new AssignedSilData(res[0], idx));
                        remainder = res[1];
                    }
                    // If first split is empty, it means that the cutting point was not a good enough for this part
                    // However, there might be a case where the remainder is actually fit to the left camera by a small margin (which is why the HorizontalSplit function returns total image)
                    // When that happens, the cutting operation will return a list with only one element, which we will check to see if it's actually fine
                    else if (res.Count == 1)
                    {
                        var leftPartSilSplit = res[0];
                        if (DoesSilFitCompletelyInCameraView(leftPartSilSplit, cameraViews[idx - 1], pixelMargin: VIEW_LIMIT_EXTRA_PIXEL_MARGIN))
                        {
                            // The whole remainder fits the left camera, so nothing is left for
                            // later cameras and the loop stops.
                            assigned.Add(new AssignedSilData(leftPartSilSplit, idx));
                            remainder = null;
                            break;
                        }
                        else
                        {
                            remainder = leftPartSilSplit;
                        }
                    }
                    // No first part, that part didn't fit in left camera => second part is always null (no need to check)
                    else
                    {
                        var cnd = new ConditionInfo(ConditionCodes.SplitFailed, ConditionLocations.DrawerTraining_SilSplitter, string.Format("empty silhouette after cut @ {0}", split));
                        throw new ToolControlException(cnd, null);
                    }
                }
                // Whatever is left after the last cut goes to the camera holding the right edge.
                if (remainder != null)
                    assigned.Add(new AssignedSilData(remainder, rightMostIdx)); // any leftover belongs to the right-most idx, not the number of totalCameraViews
            }

            // STEP-2: if silhouette does not fit vertically, divide it as many times as required and assigned divisions to their own camera views
            var assignedVertical = new List<AssignedSilData>();
            foreach (var item in assigned)
            {
                // Every piece from the horizontal pass, including an unsplit one, goes through the
                // vertical split and keeps its camera number.
                var targets = SilSplitter.VerticalSplit(item.Silhouette, maxVerticalSize);
                foreach (var target in targets)
                {
                    assignedVertical.Add(new AssignedSilData(target, item.CameraNumber));
                }
            }

            return assignedVertical;
        }

        /// <summary>
        /// The silhouette's last column is Ulc.X + Width - 1. With Ulc.X 10, Width 20 and margin 1,
        /// it fits when LeftLimit &lt;= 9 and RightLimit &gt;= 30. Only X is checked, never Y.
        /// </summary>
        private static bool DoesSilFitCompletelyInCameraView(SilData sil, CameraViewData view, int pixelMargin = 1)
        {
            bool leftMargin = sil.Ulc.X >= view.LeftLimit + pixelMargin;
            bool rightMargin = sil.Ulc.X + sil.Width - 1 <= view.RightLimit - pixelMargin;
            return leftMargin && rightMargin;
        }

        private static bool IsLeftSideOfSilInCameraView(SilData sil, CameraViewData view, int pixelMargin = 1)
        {
            // True when the leftmost column lies inside the view, at least pixelMargin away from
            // both limits.
            return sil.Ulc.X >= view.LeftLimit + pixelMargin && sil.Ulc.X <= view.RightLimit - pixelMargin;
        }

        private static bool IsRightSideOfSilInCameraView(SilData sil, CameraViewData view, int pixelMargin = 1)
        {
            int rightX = sil.Ulc.X + sil.Width - 1;
            return rightX >= view.LeftLimit + pixelMargin && rightX <= view.RightLimit - pixelMargin;
        }

        private static int SilCenterDistanceFromViewCenter(SilData sil, CameraViewData view)
        {
            // Both centres use integer division, so odd sums round down. Ulc.X 10 and Width 20
            // give 19. Limits 0 and 99 give 49, a distance of 30.
            return Math.Abs(((sil.Ulc.X + sil.Ulc.X + sil.Width - 1) / 2) - ((view.LeftLimit + view.RightLimit) / 2));
        }
    }
}
