namespace GarriTor
{
    /// <summary>
    /// Creates the native codec objects that the wrappers hold.
    /// </summary>
    internal static unsafe class NativeModule
    {
        public static global::Decoder.H263Decoder* CreateH263Decoder()
        {
            return (global::Decoder.H263Decoder*)Module1.@new((ulong)sizeof(global::Decoder.H263Decoder));
        }

        public static global::Decoder.H264Decoder* CreateH264Decoder()
        {
            return (global::Decoder.H264Decoder*)Module1.@new((ulong)sizeof(global::Decoder.H264Decoder));
        }

        public static global::Decoder.H264Decoder2* CreateH264Decoder2()
        {
            return (global::Decoder.H264Decoder2*)Module1.@new((ulong)sizeof(global::Decoder.H264Decoder2));
        }

        public static Decoder.InternalH264* CreateInternalH264(global::Decoder.H264Decoder* decoder)
        {
            Decoder.InternalH264* pimpl = (Decoder.InternalH264*)Module1.@new((ulong)sizeof(Decoder.InternalH264));
            pimpl->Decoder = decoder;
            return pimpl;
        }

        public static Decoder.InternalH264ACC* CreateInternalH264ACC(global::Decoder.H264Decoder2* decoder)
        {
            Decoder.InternalH264ACC* pimpl = (Decoder.InternalH264ACC*)Module1.@new((ulong)sizeof(Decoder.InternalH264ACC));
            pimpl->Decoder = decoder;
            return pimpl;
        }

        public static global::Encoder.H263Encoder* CreateH263Encoder()
        {
            return (global::Encoder.H263Encoder*)Module1.@new((ulong)sizeof(global::Encoder.H263Encoder));
        }

        public static global::ImageProcessing.FaceDetectionNative* CreateFaceDetectionNative()
        {
            return (global::ImageProcessing.FaceDetectionNative*)Module1.@new((ulong)sizeof(global::ImageProcessing.FaceDetectionNative));
        }

        public static Imaging.InternalFaceDetection* CreateInternalFaceDetection(global::ImageProcessing.FaceDetectionNative* detector)
        {
            Imaging.InternalFaceDetection* pimpl = (Imaging.InternalFaceDetection*)Module1.@new((ulong)sizeof(Imaging.InternalFaceDetection));
            pimpl->Detector = detector;
            return pimpl;
        }

        public static void DeleteInternalFaceDetection(Imaging.InternalFaceDetection* pimpl)
        {
            Module1.delete(pimpl->Detector);
            Module1.delete(pimpl);
        }
    }
}
