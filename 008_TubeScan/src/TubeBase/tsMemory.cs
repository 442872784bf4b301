/*
 * Allocates every image buffer in one go, sized from the constructor arguments, and keeps those
 * arguments in the Current* properties so the dimensions behind the buffers can be read back. Each
 * buffer is made through Buf, Tuple or the ring buffer call, which take a running number from the
 * same counter and register the object in one list; Dispose walks that list. Traversing camera
 * images are matched by index with one ReaderWriterLockSlim each, while the traversing camera
 * reference image has a single lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Native;

namespace TubeBase
{
    /// <summary> The image memory (GD.Memory): ring buffer of the stripes, reference, min/max, zones, results, white balance and traversing camera images </summary>
    public class tsMemory : IDisposable
    {
        /// <summary>
        /// Every disposable the constructor creates, in allocation order, including the
        /// reader-writer locks; Dispose releases exactly these.
        /// </summary>
        private readonly List<IDisposable> buffers = new List<IDisposable>();
        /// <summary>
        /// Running id handed to each native buffer; because of the post-increment, the ring buffer
        /// gets 0 and each later buffer the next number.
        /// </summary>
        private int number;

        public int CurrentWidth { get; private set; }
        public int CurrentHeight { get; private set; }
        public int CurrentNumberOfCameras { get; private set; }
        public int CurrentStripeWidthPerCamera { get; private set; }
        public int CurrentCameraSensorHeightOfStripeCameras { get; private set; }
        public int CurrentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines { get; private set; }
        public int CurrentTraversingCameraImagesLength { get; private set; }
        public int CurrentTraversingCameraImageWidth { get; private set; }
        public int CurrentTraversingCameraImageHeight { get; private set; }

        /// <summary> circular buffer of the stripes: a power of two rows, several repeats and the traversing camera sequence distance </summary>
        public ExclusiveNativeBuffer StripedBitmapRingBuffer { get; private set; }

        public ExclusiveNativeBuffer mReference, mReferenceClone, mReferenceImageSequence, mSnapshot;
        public ExclusiveNativeBufferGrRGBTuple mMinRefGrRGB, mMinRefGrRGBShadow, mMinRefGrRGBTmp, mMaxRefGrRGB, mMaxRefGrRGBShadow, mMaxRefGrRGBTmp;
        public ExclusiveNativeBufferGrRGBTuple mAvgRefGrRGB, mAvgRefGrRGBShadow, mAvgLiveGrRGB, mMinLiveGrRGB, mDefectResult;
        public ExclusiveNativeBuffer mDefectResultZoom, mFeatureMapByte, mFeatureMapByteShadow, mFeatureMapDWord, mFeatureMapDWordShadow;
        public ExclusiveNativeBuffer mInspectionZones, mInspectionZonesShadow, mInspectionZonesByte, mInspectionZonesByteShadow;
        public ExclusiveNativeBuffer mRollMapDefectImageBuffer, mRollMapDefectMaskBuffer, mRollMapDefectReferenceBuffer;
        /// <summary>
        /// Two fixed arrays of 32 entries each, in plain managed memory, so they are not in the
        /// disposal list.
        /// </summary>
        public int[] mLaneAreas = new int[32], mLaneAreasShadow = new int[32];

        public ExclusiveNativeBuffer[] WhiteBalanceBuffer { get; private set; }
        public ExclusiveNativeBuffer[] WhiteBalanceShadowBuffer { get; private set; }

        public ExclusiveNativeBuffer[] TraversingCameraImages { get; private set; }
        public ReaderWriterLockSlim[] TraversingCameraImageReaderWriterLockSlims { get; private set; }
        public ExclusiveNativeBuffer TraversingCameraReferenceImage { get; private set; }
        public object TraversingCameraReferenceImageLock { get; } = new object();
        public ExclusiveNativeBuffer TraversingCameraMasterStripeSyncLedsOffImage { get; private set; }
        public ExclusiveNativeBuffer TraversingCameraMasterStripeSyncLedsOnImage { get; private set; }

        public tsMemory(int aWidth, int aHeight, int aNumberOfCameras, int aStripeWidthPerCamera, int aCameraSensorHeightOfStripeCameras,
            int aMaxDistanceBetweenTraversingCameraImages_StripeCameraLines, int aTraversingCameraImagesLength, int aTraversingCameraImageWidth, int aTraversingCameraImageHeight)
        {
            CurrentWidth = aWidth; CurrentHeight = aHeight; CurrentNumberOfCameras = aNumberOfCameras;
            CurrentStripeWidthPerCamera = aStripeWidthPerCamera; CurrentCameraSensorHeightOfStripeCameras = aCameraSensorHeightOfStripeCameras;
            CurrentMaxDistanceBetweenTraversingCameraImages_StripeCameraLines = aMaxDistanceBetweenTraversingCameraImages_StripeCameraLines;
            CurrentTraversingCameraImagesLength = aTraversingCameraImagesLength;
            CurrentTraversingCameraImageWidth = aTraversingCameraImageWidth; CurrentTraversingCameraImageHeight = aTraversingCameraImageHeight;

            // Smallest power of two, starting at 1, that is not below the larger of four image
            // heights and the traversing camera distance plus two heights. Height 1000 and
            // distance 5000 give max(4000, 7000) = 7000, rounded up to 8192 rows.
            int ringRows = 1;
            while (ringRows < Math.Max(4 * aHeight, aMaxDistanceBetweenTraversingCameraImages_StripeCameraLines + 2 * aHeight)) ringRows <<= 1;
            // Only the ring buffer is built with the last argument true; every Buf call passes
            // false.
            StripedBitmapRingBuffer = Add(new ExclusiveNativeBuffer(number++, aWidth, ringRows, true));

            // the reference holds four repeats
            mReference = Buf(aWidth, 4 * aHeight); mReferenceClone = Buf(aWidth, 4 * aHeight);
            // Long enough for the traversing camera distance plus one image height, e.g. 5000 +
            // 1000 = 6000 rows.
            mReferenceImageSequence = Buf(aWidth, aMaxDistanceBetweenTraversingCameraImages_StripeCameraLines + aHeight);
            mSnapshot = Buf(aWidth, aHeight);
            // Each min, max and average reference tuple has a same-sized Shadow twin, and min and
            // max also have a Tmp one; all use the image width and height.
            mMinRefGrRGB = Tuple(aWidth, aHeight); mMinRefGrRGBShadow = Tuple(aWidth, aHeight); mMinRefGrRGBTmp = Tuple(aWidth, aHeight);
            mMaxRefGrRGB = Tuple(aWidth, aHeight); mMaxRefGrRGBShadow = Tuple(aWidth, aHeight); mMaxRefGrRGBTmp = Tuple(aWidth, aHeight);
            mAvgRefGrRGB = Tuple(aWidth, aHeight); mAvgRefGrRGBShadow = Tuple(aWidth, aHeight);
            mAvgLiveGrRGB = Tuple(aWidth, aHeight); mMinLiveGrRGB = Tuple(aWidth, aHeight); mDefectResult = Tuple(aWidth, aHeight);
            mDefectResultZoom = Buf(aWidth, aHeight);
            mFeatureMapByte = Buf(aWidth, aHeight); mFeatureMapByteShadow = Buf(aWidth, aHeight);
            mFeatureMapDWord = Buf(aWidth, aHeight); mFeatureMapDWordShadow = Buf(aWidth, aHeight);
            mInspectionZones = Buf(aWidth, aHeight); mInspectionZonesShadow = Buf(aWidth, aHeight);
            mInspectionZonesByte = Buf(aWidth, aHeight); mInspectionZonesByteShadow = Buf(aWidth, aHeight);
            mRollMapDefectImageBuffer = Buf(aWidth, aHeight); mRollMapDefectMaskBuffer = Buf(aWidth, aHeight); mRollMapDefectReferenceBuffer = Buf(aWidth, aHeight);

            // white balance look-up per camera pixel
            WhiteBalanceBuffer = Enumerable.Range(0, aNumberOfCameras).Select(i => Buf(aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras)).ToArray();
            WhiteBalanceShadowBuffer = Enumerable.Range(0, aNumberOfCameras).Select(i => Buf(aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras)).ToArray();

            TraversingCameraImages = Enumerable.Range(0, aTraversingCameraImagesLength).Select(i => Buf(aTraversingCameraImageWidth, aTraversingCameraImageHeight)).ToArray();
            // Index i of this array belongs to TraversingCameraImages[i]; both arrays have
            // aTraversingCameraImagesLength entries.
            TraversingCameraImageReaderWriterLockSlims = Enumerable.Range(0, aTraversingCameraImagesLength).Select(i => Add(new ReaderWriterLockSlim())).ToArray();
            TraversingCameraReferenceImage = Buf(aTraversingCameraImageWidth, aTraversingCameraImageHeight);
            // The sync LED on and off images use the stripe camera size, not the traversing camera
            // size.
            TraversingCameraMasterStripeSyncLedsOffImage = Buf(aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras);
            TraversingCameraMasterStripeSyncLedsOnImage = Buf(aStripeWidthPerCamera, aCameraSensorHeightOfStripeCameras);
        }

        /// <summary>
        /// Registers the object before returning it, so anything created through Add is released by
        /// Dispose.
        /// </summary>
        private T Add<T>(T buffer) where T : IDisposable { buffers.Add(buffer); return buffer; }
        private ExclusiveNativeBuffer Buf(int width, int height) { return Add(new ExclusiveNativeBuffer(number++, width, height, false)); }
        private ExclusiveNativeBufferGrRGBTuple Tuple(int width, int height) { return Add(new ExclusiveNativeBufferGrRGBTuple(number++, width, height)); }

        public void Dispose()
        {
            // Disposes in allocation order; clearing the list makes a second call do nothing.
            buffers.ForEach(b => b.Dispose());
            buffers.Clear();
        }
    }
}
