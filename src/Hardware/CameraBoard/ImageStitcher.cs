/*
 * Collects image pieces from several cameras and, once every camera has signalled that its set is
 * complete, combines them into one image per drawer. Pieces are queued per camera in arrival
 * order, and the n-th piece from each camera together forms the n-th drawer image. Those pieces
 * are laid side by side at their offsets. After stitching, all queues and flags are reset and the
 * list is raised through ImageSetCompleted. All of this happens under one lock, so subscribers run
 * while it is held.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using ToolControlDevice.Hardware.Interfaces;

namespace ToolControlDevice.Hardware.CameraBoard
{
    public class ImageStitcher : IStitchedImageSetProvider
    {
        public event Action<IEnumerable<DrawerImageData>> ImageSetCompleted;

        /// <summary>
        /// One queue per camera. Camera ids count from 1, so id N uses index N-1, and the highest
        /// valid id equals the camera count.
        /// </summary>
        private readonly Queue<byte[]>[] mImagePieceQueueSet;
        /// <summary>
        /// Marks which cameras have finished their current set; all are cleared together after each
        /// stitch.
        /// </summary>
        private readonly bool[] mTransferCompleteFlags;
        private readonly Object mLockFlag = new Object();
        private readonly int mCameraCount;
        private readonly List<IImageEventProvider> mCameras;

        /// <summary>
        /// The camera count is fixed here and sizes both arrays, so cameras cannot be added later.
        /// </summary>
        public ImageStitcher(IEnumerable<IImageEventProvider> cameras)
        {
            mCameras = cameras.ToList();
            mCameraCount = mCameras.Count;

            mTransferCompleteFlags = new bool[mCameraCount];
            mImagePieceQueueSet = new Queue<byte[]>[mCameraCount];
            for (int cameraIndex = 0; cameraIndex < mCameraCount; cameraIndex++)
            { 
                mImagePieceQueueSet[cameraIndex] = new Queue<byte[]>();
            }

            foreach (var camera in mCameras)
            {
                camera.ImagePieceReceivedEvent += OnCameraImageReceived;
                camera.ImageSetCompleteEvent += OnCameraImageSetCompleteEvent;
            }
        }

        public void Dispose()
        {
            // Unsubscribing stops new pieces arriving, and any partly received set is discarded.
            foreach (var camera in mCameras)
            {
                camera.ImagePieceReceivedEvent -= OnCameraImageReceived;
                camera.ImageSetCompleteEvent -= OnCameraImageSetCompleteEvent;
            }

            foreach(var imagePieceQueue in mImagePieceQueueSet)
            {
                imagePieceQueue.Clear();
            }
        }

        private void OnCameraImageReceived(int cameraId, byte[] imageData)
        {
            lock (mLockFlag)
            {
                if (cameraId > mCameraCount)
                {
                    Log.Write(Log.Type.ERROR, $"Received invalid camera id {cameraId} > mCameraCount {mCameraCount}");
                    return;
                }

                mImagePieceQueueSet[cameraId - 1].Enqueue(imageData);
            }
        }

        private void OnCameraImageSetCompleteEvent(int cameraId)
        {
            lock (mLockFlag)
            {
                if (cameraId > mCameraCount)
                {
                    Log.Write(Log.Type.ERROR, $"Received invalid camera id {cameraId} > mCameraCount {mCameraCount}");
                    return;
                }

                // Completion is a flag, not a count, so a camera repeating its complete signal
                // before the others finish changes nothing.
                mTransferCompleteFlags[cameraId - 1] = true;

                bool allCamerasComplete = true;
                for (var camIndex = 0; camIndex < mCameraCount; camIndex++)
                {
                    if (mTransferCompleteFlags[camIndex] == false)
                    {
                        allCamerasComplete = false;
                    }
                }

                // With three cameras where camera 2 finishes first, the flags read false, true,
                // false and nothing happens. Once cameras 1 and 3 finish, all are true and the
                // stitch starts.
                if (allCamerasComplete)
                {
                    Log.Write($"debug : Set complete, beginning stitch");

                    var images = StitchAllImagesForCurrentSet();

                    // The reset runs even when stitching aborted on a count mismatch, so the next
                    // set starts from empty queues.
                    for (var camIndex = 0; camIndex < mCameraCount; camIndex++)
                    {
                        mTransferCompleteFlags[camIndex] = false;
                        mImagePieceQueueSet[camIndex].Clear();
                    }

                    // Raised inside the lock, so a subscriber that blocks also delays new pieces
                    // from every camera.
                    ImageSetCompleted?.Invoke(images);
                }
            }
        }

        /// <summary>
        /// Every queue must hold the same number of pieces; a mismatch is logged and yields an
        /// empty list, which is still raised. Three cameras with four pieces each give four drawer
        /// images of three pieces each.
        /// </summary>
        private IEnumerable<DrawerImageData> StitchAllImagesForCurrentSet()
        {
            // Camera 0's queue sets the expected count, so at least one camera is required.
            var sizeOfPieceSet = mImagePieceQueueSet[0].Count;
            for (var camIndex = 1; camIndex < mCameraCount; camIndex++)
            {
                if (mImagePieceQueueSet[camIndex].Count != sizeOfPieceSet)
                {
                    Log.Write(Log.Type.ERROR,"mImagePieceQueueSet counts do not match, aborting stitch");
                    return new List<DrawerImageData>();
                }
            }

            var completeImageSet = new List<DrawerImageData>(sizeOfPieceSet);

            for (var imagePieceSetNumber = 0; imagePieceSetNumber < sizeOfPieceSet; imagePieceSetNumber++)
            {
                var imagePieceSet = new List<byte[]>(mCameraCount);
                for (var camIndex = 0; camIndex < mCameraCount; camIndex++)
                {
                    imagePieceSet.Add(mImagePieceQueueSet[camIndex].Dequeue());
                }
                completeImageSet.Add(StitchPiecesIntoBitmap(imagePieceSet));
            }

            return completeImageSet;
        }

        /// <summary>
        /// Each piece is decoded, and the canvas takes its height and pixel format from the first
        /// piece. The canvas width is the furthest right edge, meaning offset plus width, over all
        /// pieces.
        /// </summary>
        private DrawerImageData StitchPiecesIntoBitmap(List<byte[]> imagePieces)
        {
            if (imagePieces == null || imagePieces.Count == 0)
            {
                Log.Write(Log.Type.ERROR,"Got no imagePieces to stitch");
                return null;
            }

            var imageDatas = imagePieces.Select( ip => { return new DrawerImageData(ip); }).ToList();
            var height = imageDatas[0].DecodedImage.Height;
            var width = imageDatas.Max(ip => { return ip.YOffset + ip.DecodedImage.Width; });
            if (width < 0) width = 0;

            // The width is rounded up to a multiple of 4; for example, 641 becomes 644.
            if (width % 4 != 0)
                width += 4 - (width % 4);

            var canvas = new System.Drawing.Bitmap(width, height, imageDatas[0].DecodedImage.PixelFormat);
            canvas.SetResolution(96, 96);
            var g = System.Drawing.Graphics.FromImage(canvas);

            foreach (var imageData in imageDatas)
            {
                var dst_x = imageData.YOffset;
                var src_x = 0;
                // A negative offset crops the piece's left side. With an offset of -10 and a width
                // of 320, source columns 10 to 319 are drawn at canvas x 0, which is 310 columns.
                if (dst_x < 0)
                {
                    src_x -= dst_x;
                    dst_x = 0;
                }
                // Pieces are drawn in camera order, so where pieces overlap the later camera's
                // pixels cover the earlier ones.
                g.DrawImage(imageData.DecodedImage, 
                    new System.Drawing.Rectangle(dst_x, 0, imageData.DecodedImage.Width - src_x, height),
                    new System.Drawing.Rectangle(src_x, 0, imageData.DecodedImage.Width - src_x, height),
                    System.Drawing.GraphicsUnit.Pixel);
            }

            g.Dispose();

            // The drawer number and closed flag come from the first piece; those of the other
            // pieces are not checked.
            return new DrawerImageData(canvas, imageDatas[0].Drawer, imageDatas[0].IsClosedImage);
        }
    }
}
