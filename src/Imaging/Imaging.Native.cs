namespace ImageProcessing
{
    /// <summary>
    /// The native face detector. The wrapper gives it no settings and makes no detection call,
    /// so it holds nothing.
    /// </summary>
    public struct FaceDetectionNative
    {
    }

    /// <summary>
    /// The native object tracker: it keeps the settings Init gives it.
    /// </summary>
    public unsafe struct ObjectTrackingNative
    {
        public uint FilterSize;
        public uint NumScaleLevels;
        public uint ScaleWindowSize;
        public float RegularizerSpace;
        public float NuSpace;
        public float RegularizerScale;
        public float NuScale;
        public float ScalePyramidAlpha;

        public static ObjectTrackingNative* New()
        {
            return Module1.@new<ObjectTrackingNative>();
        }

        public void Init(uint filterSize, uint numScaleLevels, uint scaleWindowSize, float regularizerSpace, float nuSpace, float regularizerScale, float nuScale, float scalePyramidAlpha)
        {
            FilterSize = filterSize;
            NumScaleLevels = numScaleLevels;
            ScaleWindowSize = scaleWindowSize;
            RegularizerSpace = regularizerSpace;
            NuSpace = nuSpace;
            RegularizerScale = regularizerScale;
            NuScale = nuScale;
            ScalePyramidAlpha = scalePyramidAlpha;
        }
    }
}

namespace GarriTor
{
    /// <summary>
    /// Settings of a face detector; the detector reads none yet.
    /// </summary>
    public class FaceDetectorConfiguration
    {
    }
}

namespace GarriTor.Imaging
{
    /// <summary>
    /// Holds the native face detector.
    /// </summary>
    internal unsafe struct InternalFaceDetection
    {
        public global::ImageProcessing.FaceDetectionNative* Detector;
    }

    /// <summary>
    /// Its 8 bytes hold the address of the native object tracker.
    /// </summary>
    internal unsafe struct InternalObjectTracker
    {
        public global::ImageProcessing.ObjectTrackingNative* Tracker;

        /// <summary>
        /// Releases the native tracker; the wrapper frees this block itself.
        /// </summary>
        public void Dispose()
        {
            Module1.delete(Tracker);
            Tracker = null;
        }
    }

    /// <summary>
    /// Settings of an object tracker, handed to the native tracker by ObjectTracker.Init.
    /// </summary>
    public class ObjectTrackerConfiguration
    {
        public int FilterSize { get; set; }

        public int NumScaleLevels { get; set; }

        public int ScaleWindowSize { get; set; }

        public float RegularizerSpace { get; set; }

        public float NuSpace { get; set; }

        public float RegularizerScale { get; set; }

        public float NuScale { get; set; }

        public float ScalePyramidAlpha { get; set; }
    }
}
