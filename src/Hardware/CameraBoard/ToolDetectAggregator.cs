/*
 * Combines per-camera tool and tag detection results for a drawer into one summary. Results are
 * queued by drawer and by camera. Tag results are only stored. Each tool result that arrives
 * triggers a check of whether every camera has at least one tool result waiting for that drawer.
 * If so, the oldest tool result from each camera is dequeued, together with that camera's oldest
 * tag result when there is one, and merged. The summary event is raised after the lock is
 * released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDevice.Hardware.Interfaces;

namespace ToolControlDevice.Hardware.CameraBoard
{
    public class ToolDetectAggregator : IToolDetectionSummaryEventProvider
    {
        public event Action<ToolDetectionSummaryData> ToolDetectionSummaryEvent;

        /// <summary>
        /// Drawers are numbered 1 to 14 and stored at indexes 0 to 13.
        /// </summary>
        private const int MAX_DRAWER_ID = 14;
        /// <summary>
        /// Both queue grids are indexed [drawer index, camera index].
        /// </summary>
        private readonly Queue<ToolDetectionRoiData>[,] mDrawerCameraRegionsQueue;
        private readonly Queue<TagDetectionRoiData>[,] mDrawerCameraTagQueue;
        private readonly object mLockFlag = new object();
        private readonly int mCameraCount;
        private readonly List<IToolDetectEventProvider> mCameras;

        public ToolDetectAggregator(IEnumerable<IToolDetectEventProvider> cameras)
        {
            mCameras = cameras.ToList();
            mCameraCount = mCameras.Count;

            mDrawerCameraRegionsQueue = new Queue<ToolDetectionRoiData>[MAX_DRAWER_ID, mCameraCount];
            mDrawerCameraTagQueue = new Queue<TagDetectionRoiData>[MAX_DRAWER_ID, mCameraCount];
            for (var drawerId = 0; drawerId < MAX_DRAWER_ID; drawerId++)
            {
                for (var camIndex = 0; camIndex < mCameraCount; camIndex++)
                {
                    mDrawerCameraRegionsQueue[drawerId, camIndex] = new Queue<ToolDetectionRoiData>();
                    mDrawerCameraTagQueue[drawerId, camIndex] = new Queue<TagDetectionRoiData>();
                }
            }

            foreach (var camera in mCameras)
            {
                camera.ToolDetectionReceivedEvent += OnCameraToolDetectionReceivedEvent;
                camera.TagDetectionReceivedEvent += OnCameraTagDetectionReceivedEvent;
            }
        }

        public void Dispose()
        {
            foreach (var camera in mCameras)
            {
                camera.ToolDetectionReceivedEvent -= OnCameraToolDetectionReceivedEvent;
                camera.TagDetectionReceivedEvent -= OnCameraTagDetectionReceivedEvent;
            }

            for (var drawerId = 0; drawerId < MAX_DRAWER_ID; drawerId++)
            {
                for (var camIndex = 0; camIndex < mCameraCount; camIndex++)
                {
                    mDrawerCameraRegionsQueue[drawerId, camIndex].Clear();
                    mDrawerCameraTagQueue[drawerId, camIndex].Clear();
                }
            }
        }

        private void OnCameraTagDetectionReceivedEvent(int cameraId, TagDetectionRoiData tagData)
        {
            lock (mLockFlag)
            {
                // Tag results wait here until a tool result completes the same drawer.
                mDrawerCameraTagQueue[tagData.Drawer - 1, cameraId - 1].Enqueue(tagData);
            }
        }

        private void OnCameraToolDetectionReceivedEvent(int cameraId, ToolDetectionRoiData toolData)
        {
            // The summary is built under the lock but raised outside it, so subscribers do not
            // hold up incoming detections.
            ToolDetectionSummaryData aggregatedData = null;

            lock (mLockFlag)
            {
                if (cameraId > mCameraCount)
                {
                    Log.Write(Log.Type.ERROR, $"Received invalid camera id {cameraId} > mCameraCount {mCameraCount}");
                    return;
                }

                var drawerId = toolData.Drawer - 1;

                mDrawerCameraRegionsQueue[drawerId, cameraId - 1].Enqueue(toolData);

                var allCamerasHaveReportedDataForCurrentDrawer = true;
                for (var camIndex = 0; camIndex < mCameraCount; camIndex++)
                {
                    if (mDrawerCameraRegionsQueue[drawerId, camIndex].Count == 0)
                    {
                        allCamerasHaveReportedDataForCurrentDrawer = false;
                    }
                }

                // With two cameras on drawer 3, if camera 1 sends two results and camera 2 none,
                // nothing merges. When camera 2's first result arrives, it merges with camera 1's
                // first, and camera 1's second stays queued.
                if (allCamerasHaveReportedDataForCurrentDrawer)
                {
                    Log.Write($"debug : Set complete, beginning combining");
                    // The summary carries the drawer number as received, counting from 1.
                    aggregatedData = new ToolDetectionSummaryData(toolData.Drawer);
                    for (var camIndex = 0; camIndex < mCameraCount; camIndex++)
                    {
                        aggregatedData.Signatures.AddRange(mDrawerCameraRegionsQueue[drawerId, camIndex].Dequeue().Signatures);
                        // Tag data is optional: a camera with no queued tag result contributes
                        // none, and a tag result arriving later is used by a later summary for
                        // that drawer.
                        if (mDrawerCameraTagQueue[drawerId, camIndex].Count > 0)
                        {
                            aggregatedData.TagData.AddRange(mDrawerCameraTagQueue[drawerId, camIndex].Dequeue().TagData);
                        }
                    }
                }
            }

            if (aggregatedData != null)
            {
                ToolDetectionSummaryEvent?.Invoke(aggregatedData);
            }
        }
    }
}
