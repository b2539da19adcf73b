/*
 * Provides security camera frames from two cameras through OpenCvSharp. The constructor requires
 * the native library files under dll/x64 and dll/x86 beside the executing assembly and throws if
 * any are absent, then starts a background thread. That thread grabs from cameras 0 and 1 until
 * Dispose sets a flag, tracks how many return non-empty frames, and, when debug output or a
 * one-shot callback is requested, joins the frames side by side into a frozen BitmapSource.
 * WebCamInitializer creates one on a background task, waits a second so the loop can count
 * cameras, and hands it to the HAL.
 */
using Common;
using OpenCvSharp;
using OpenCvSharp.WpfExtensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Media.Imaging;
using ToolControlDevice.Hardware.Interfaces;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlGUI;

namespace ToolControlDevice.Hardware.Portal
{
    public class WebCamCVS : ISecurityCameraProvider
    {
        /// <summary>
        /// Replaced by the capture thread when it opens the cameras, and disposed by that thread
        /// when its loop ends.
        /// </summary>
        List<VideoCapture> mVideoCaptureList = new List<VideoCapture>();

        /// <summary>
        /// Volatile so the capture thread sees the flag; Dispose returns at once, and the cameras
        /// are released only when the loop next checks it.
        /// </summary>
        volatile bool mDispose;

        // when not null, callback will be called at next image refresh
        Action<BitmapSource> mImageReadyCallback;


        public WebCamCVS()
        {
            if (!HasExpectedFiles())
            {
                Log.Write(Log.Type.Error, "Missing expected OpenCVS support files.  Run required installer to fix.");
                throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidParameterValue,
                    ConditionLocations.WebCamCVS_MissingFiles, "Missing required OpenCVS files\nRun Installer_OpenCVS.msi to correct."), null);
            }
            new Thread(TakeImageLoop)
                { IsBackground = true, Name = "WebCamBackgroundThread" }.Start();
        }

        public void Dispose()
        {
            mDispose = true;
        }

        /// <summary>
        /// Requires both architecture folders, each holding its two listed files; any missing
        /// folder or file makes this return false.
        /// </summary>
        bool HasExpectedFiles()
        {
            bool HasExpectedFiles(string folder, List<string> expectedFiles)
            {
                foreach (var fileName in expectedFiles)
                {
                    if (!File.Exists(Path.Combine(folder, fileName)))
                        return false;
                }

                return true;
            }

            var exeFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var dllFolderParent = "dll";
            bool hasIssues = false;
            var dllFolder = Path.Combine(exeFolder, dllFolderParent);
            if (Directory.Exists(dllFolder))
            {
                var x64Folder = Path.Combine(dllFolder, "x64");
                if (!Directory.Exists(x64Folder))
                {
                    hasIssues = true;
                }
                else
                {
                    var filesToExpect = new List<string>
                    {
                        "opencv_videoio_ffmpeg455_64.dll", "OpenCvSharpExtern.dll"
                    };
                    if(!HasExpectedFiles(x64Folder, filesToExpect))
                        hasIssues = true;
                }
                var x86Folder = Path.Combine(dllFolder, "x86");
                if (!Directory.Exists(x86Folder))
                {
                    hasIssues = true;
                }
                else
                {
                    var filesToExpect = new List<string>
                    {
                        "opencv_videoio_ffmpeg455.dll", "OpenCvSharpExtern.dll"
                    };
                    if (!HasExpectedFiles(x86Folder, filesToExpect))
                        hasIssues = true;
                }
            }
            else
            {
                hasIssues = true;
            }

            return !hasIssues;
        }

        public event Action DebugImageUpdatedEvent;

        public bool DebugImageOutEnabled { get; set; }

        public BitmapSource DebugImage { get; private set; }

        public int ActiveCameraCount { get; private set; }

        void TakeImageLoop()
        {
            try
            {
                Log.Write("Starting web cam background loop");
                // Both camera indexes are always opened; one that yields no frames is dropped by
                // the height filter below.
                mVideoCaptureList = new List<VideoCapture> { VideoCapture.FromCamera(0), VideoCapture.FromCamera(1) };
                while (!mDispose)
                {
                    foreach (var vc in mVideoCaptureList)
                    {
                        // Grabbing every camera before retrieving any keeps the frames of one pass
                        // close together in time.
                        vc.Grab();
                    }

                    var imageList = mVideoCaptureList.Select(vc => vc.RetrieveMat()).Where(m => m.Size().Height > 0).ToList();
                    if (imageList.Count != ActiveCameraCount)
                    {
                        Log.Write($"Active camera count changed from {ActiveCameraCount} to {imageList.Count}");
                        // Starts at 0 and is updated only on a change, so the log records each
                        // camera appearing or disappearing.
                        ActiveCameraCount = imageList.Count;
                    }

                    if (DebugImageOutEnabled || mImageReadyCallback != null)
                    {
                        if (imageList.Count > 0)
                        {
                            // Width is the sum of all frame widths, and height and type come from
                            // the first frame, as HConcat needs equal heights and types. Example:
                            // two 640x480 frames give a 1280x480 image.
                            var shotsForDebug =
                                OutputArray.Create(
                                    new Mat(new Size(imageList.Sum(i => i.Size().Width), imageList.First().Size().Height),
                                        imageList.First().Type()));
                            Cv2.HConcat(imageList, shotsForDebug);
                            // this will eat more memory and cpu, but it's actually overall better if we
                            //  take the time to freeze and let the callback use that thread
                            var newImageForSending = shotsForDebug.GetMat()?.ToBitmapSource();
                            // Freezing makes the bitmap usable from threads other than this one,
                            // including the callback's and the UI's.
                            newImageForSending.Freeze();
                            DebugImage = newImageForSending;
                            shotsForDebug.GetMat()?.Dispose();
                            shotsForDebug.Dispose();
                        }
                        else
                        {
                            // With no frames, both DebugImage and the callback receive null.
                            DebugImage = null;
                        }

                        // The local copy keeps the invoked callback fixed; CompareExchange clears
                        // the field only if it still holds that callback, so one registered during
                        // the invocation survives to the next pass.
                        var imageReadyCallback = mImageReadyCallback;
                        if (imageReadyCallback != null)
                        {
                            imageReadyCallback.Invoke(DebugImage);
                            Interlocked.CompareExchange(ref mImageReadyCallback, null, imageReadyCallback);
                        }
                    }

                    // Retrieved frames are released every pass.
                    imageList.ForEach(i => i.Dispose());

                    // Raised once per pass while debug output is enabled.
                    if (DebugImageOutEnabled)
                        DebugImageUpdatedEvent?.Invoke();
                }

                Log.Write("Disposing web cam background loop");
                foreach (var vc in mVideoCaptureList)
                {
                    vc.Dispose();
                }
            }
            catch (Exception e)
            {
                // Any exception is logged and ends the capture thread; ActiveCameraCount and
                // DebugImage keep their last values.
                Log.Write(e);
            }
        }

        public void SetImageReadyCallback(Action<BitmapSource> imageReadyCallback)
        {
            // One-shot: the capture loop clears it after its next invocation.
            mImageReadyCallback = imageReadyCallback;
        }

    }

    public class WebCamInitializer : IHardwareInitializer
    {
        readonly IPortalHAL mPortalHAL;

        public event Action<string> StatusUpdated;

        public WebCamInitializer(IPortalHAL hal)
        {
            mPortalHAL = hal;
        }

        public void Start(Action<ConditionInfo> callback)
        {
            // The body runs as a background task, with the callback also passed to ThreadHelper
            // for error reporting.
            ThreadHelper.BackgroundTaskWithErrorCallback(ConditionLocations.WebCamInitializer_Start, callback,
                () =>
                {
                    StatusUpdated?.Invoke($"{GUIStrings.Initializing}: {GUIStrings.Camera}");
                    var webCamInterface = new WebCamCVS();

                    // Gives the capture thread time to finish passes so the logged count is
                    // meaningful; it can still be 0 if no pass has completed.
                    Thread.Sleep(1000);

                    Log.Write($"{GUIStrings.Complete}: {GUIStrings.Camera} {GUIStrings.Count}: {webCamInterface.ActiveCameraCount}");
                    StatusUpdated?.Invoke($"{GUIStrings.Complete}: {GUIStrings.Camera} {GUIStrings.Count}: {webCamInterface.ActiveCameraCount}");

                    // Success is reported whatever the camera count, including zero.
                    mPortalHAL.SecurityCameraInterface = webCamInterface;

                    callback?.Invoke(new ConditionInfo(ConditionCodes.Success, ConditionLocations.WebCamInitializer_Start, null));
                });
        }
    }
}
