/*
 * Allocation helpers for the native objects that the wrappers hold. Each helper creates one object
 * with Module1.@new. The pimpl helpers also wrap an already created decoder or detector in a small
 * struct whose one field points to it. DeleteInternalFaceDetection undoes
 * CreateInternalFaceDetection.
 */
namespace GarriTor
{
    /// <summary>
    /// Creates the native objects that the wrappers hold.
    /// </summary>
    internal static unsafe class NativeModule
    {
        public static global::Decoder.H263Decoder* CreateH263Decoder()
        {
            return Module1.@new<global::Decoder.H263Decoder>();
        }

        public static global::Decoder.H264Decoder* CreateH264Decoder()
        {
            return Module1.@new<global::Decoder.H264Decoder>();
        }

        public static global::Decoder.H264Decoder2* CreateH264Decoder2()
        {
            return Module1.@new<global::Decoder.H264Decoder2>();
        }

        public static Decoder.InternalH264* CreateInternalH264(global::Decoder.H264Decoder* decoder)
        {
            // The pimpl takes ownership of the decoder: H264DecoderSoftware.DestructorImpl frees
            // both objects.
            Decoder.InternalH264* pimpl = Module1.@new<Decoder.InternalH264>();
            pimpl->Decoder = decoder;
            return pimpl;
        }

        public static Decoder.InternalH264ACC* CreateInternalH264ACC(global::Decoder.H264Decoder2* decoder)
        {
            // Freed together with the decoder in H264DecoderAccelerated.DestructorImpl.
            Decoder.InternalH264ACC* pimpl = Module1.@new<Decoder.InternalH264ACC>();
            pimpl->Decoder = decoder;
            return pimpl;
        }

        public static global::Encoder.H263Encoder* CreateH263Encoder()
        {
            return Module1.@new<global::Encoder.H263Encoder>();
        }

        public static global::ImageProcessing.FaceDetectionNative* CreateFaceDetectionNative()
        {
            return Module1.@new<global::ImageProcessing.FaceDetectionNative>();
        }

        public static Imaging.InternalFaceDetection* CreateInternalFaceDetection(global::ImageProcessing.FaceDetectionNative* detector)
        {
            Imaging.InternalFaceDetection* pimpl = Module1.@new<Imaging.InternalFaceDetection>();
            // The detector is freed only through DeleteInternalFaceDetection.
            pimpl->Detector = detector;
            return pimpl;
        }

        public static void DeleteInternalFaceDetection(Imaging.InternalFaceDetection* pimpl)
        {
            // The detector's address is read from pimpl, so it must be freed before pimpl.
            Module1.delete(pimpl->Detector);
            Module1.delete(pimpl);
        }
    }
}
