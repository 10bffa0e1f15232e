/*
 * Maps a codec to a video decoder in two ways: one overload only constructs the decoder, and the
 * other also builds a configuration from track information, initialises the decoder and checks its
 * status. Codecs without a dedicated decoder get a NullVideoDecoder from the first overload but
 * null from the second, except SnapShot, PNG and JPEG, which get an initialised NullVideoDecoder.
 * The class is static-only and also hands out one shared object to other types in the assembly.
 */
using System.Text;
using GarriTor.Helpers;

namespace GarriTor.Decoder
{
    public class VideoDecoderFactory
    {
        /// <summary>
        /// Init has not been called on the returned decoder; the caller must do that and check the
        /// status.
        /// </summary>
        public static IVideoDecoderBase CreateDecoder(GarriTor.Codec codec)
        {
            switch (codec)
            {
                case GarriTor.Codec.H263:
                    return new H263Decoder();

                case GarriTor.Codec.MPEG2Video:
                    return new NullVideoDecoder();

                case GarriTor.Codec.MPEG1Video:
                    return new NullVideoDecoder();

                case GarriTor.Codec.MPEG4Video:
                    return new MPEG4Decoder();

                case GarriTor.Codec.H264:
                    return new H264Decoder();

                case GarriTor.Codec.H265:
                    return new H265Decoder();

                case GarriTor.Codec.LEAD:
                    return new NullVideoDecoder();

                case GarriTor.Codec.WindowsMediaVideo9:
                    return new NullVideoDecoder();

                case GarriTor.Codec.VC1:
                    return new VC1Decoder();

                case GarriTor.Codec.Theora:
                    return new NullVideoDecoder();

                case GarriTor.Codec.MPEG2TS:
                    return new NullVideoDecoder();

                case GarriTor.Codec.MPEG2PS:
                    return new NullVideoDecoder();

                case GarriTor.Codec.Dirac:
                    return new NullVideoDecoder();

                case GarriTor.Codec.MJPEG2000:
                    return new NullVideoDecoder();

                case GarriTor.Codec.RTP:
                    return new NullVideoDecoder();

                case GarriTor.Codec.SnapShot:
                    return new NullVideoDecoder();

                case GarriTor.Codec.PNG:
                    return new NullVideoDecoder();

                case GarriTor.Codec.JPEG:
                    return new NullVideoDecoder();

                case GarriTor.Codec.GIF:
                    return new NullVideoDecoder();

                case GarriTor.Codec.TIFF:
                    return new NullVideoDecoder();

                case GarriTor.Codec.BMP:
                    return new NullVideoDecoder();

                case GarriTor.Codec.VP8:
                    return new VP8Decoder();
                case GarriTor.Codec.VP9:
                    return new VP9Decoder();
            }

            // Reached for any codec value not listed above, so this overload always returns a new
            // decoder and never null.
            return new NullVideoDecoder();
        }

        public static IVideoDecoderBase CreateDecoder(GarriTor.TrackInfo info)
        {
            // Built once from the track, adjusted per codec before Init, and read back afterwards
            // for InitializationStatus.
            VideoDecoderConfiguration config = DecoderConfigurationFactory.CreateVideoConfiguration(info);

            switch (info.Codec)
            {
                case GarriTor.Codec.H263:
                {
                  H263Decoder dec = new H263Decoder();
                  
                  dec.Init(config);
                  {
                    // The status is read from config itself rather than from Init's return value,
                    // so this relies on Init recording its result on the object it was given.
                    bool cond = config.InitializationStatus == GarriTor.CodecOperationStatus.Ok;
                    // If initialisation fails, the decoder is released and the precondition
                    // fails, so a decoder is returned only when its status is Ok.
                    if (!cond)
                        dec.Dispose();
                    Precondition.Evaluate(cond, "Failed to initialize decoder.");
                  }

                  return dec;
                }

                case GarriTor.Codec.MPEG2Video:
                    // Codecs that break here skip to the final return null, so callers of this
                    // overload must handle a null result.
                    break;

                case GarriTor.Codec.MPEG1Video:
                    break;

                case GarriTor.Codec.MPEG4Video:
                {
                    MPEG4Decoder dec = new MPEG4Decoder();
                    dec.Init(config);
                    {
                      bool cond = config.InitializationStatus == GarriTor.CodecOperationStatus.Ok;
                      if (!cond)
                          dec.Dispose();
                      Precondition.Evaluate(cond, "Failed to initialize decoder.");
                    }

                    return dec;
                }

                case GarriTor.Codec.H264:
                {
                    H264Decoder dec = new H264Decoder();
                    // H264Decoder is told to expect an elementary stream in Annex B form, which
                    // marks NAL units with 00 00 01 start codes, the same markers its inner
                    // decoders' Predict scans for.
                    config.VideoSource = StreamSources.ElementaryStream;
                    config.Encapsulation = Encapsulation.Annex_B;

                    dec.Init(config);
                    {
                      bool cond = config.InitializationStatus == GarriTor.CodecOperationStatus.Ok;
                      if (!cond)
                          dec.Dispose();
                      Precondition.Evaluate(cond, "Failed to initialize decoder.");
                    }

                    return dec;
                }

                case GarriTor.Codec.H265:
                {
                    H265Decoder dec = new H265Decoder();
                    // Only the stream source is forced for H.265; the encapsulation is left as the
                    // configuration factory set it.
                    config.VideoSource = StreamSources.ElementaryStream;
                    dec.Init(config);
                    {
                      bool cond = config.InitializationStatus == GarriTor.CodecOperationStatus.Ok;
                      if (!cond)
                          dec.Dispose();
                      Precondition.Evaluate(cond, "Failed to initialize decoder.");
                    }

                    return dec;
                }

                case GarriTor.Codec.LEAD:
                    break;

                case GarriTor.Codec.WindowsMediaVideo9:
                    break;

                case GarriTor.Codec.VC1:
                {
                    VC1Decoder dec = new VC1Decoder();
                    dec.Init(config);
                    {
                      bool cond = config.InitializationStatus == GarriTor.CodecOperationStatus.Ok;
                      if (!cond)
                          dec.Dispose();
                      Precondition.Evaluate(cond, "Failed to initialize decoder.");
                    }

                    return dec;
                }

                case GarriTor.Codec.Theora:
                    break;

                case GarriTor.Codec.MPEG2TS:
                    break;

                case GarriTor.Codec.MPEG2PS:
                    break;

                case GarriTor.Codec.Dirac:
                    break;

                case GarriTor.Codec.MJPEG2000:
                    break;

                case GarriTor.Codec.RTP:
                    break;

                // These three still-image codecs share one case and get a NullVideoDecoder that
                // goes through the same Init and status check as the real decoders.
                case GarriTor.Codec.SnapShot:
                case GarriTor.Codec.PNG:
                case GarriTor.Codec.JPEG:
                {
                    NullVideoDecoder dec = new NullVideoDecoder();
                    dec.Init(config);
                    {
                      bool cond = config.InitializationStatus == GarriTor.CodecOperationStatus.Ok;
                      if (!cond)
                          dec.Dispose();
                      Precondition.Evaluate(cond, "Failed to initialize decoder.");
                    }

                    return dec;
                }

                case GarriTor.Codec.GIF:
                    break;

                case GarriTor.Codec.TIFF:
                    break;

                case GarriTor.Codec.BMP:
                    break;

                case GarriTor.Codec.VP8:
                {
                    VP8Decoder dec = new VP8Decoder();
                    dec.Init(config);
                    {
                      bool cond = config.InitializationStatus == GarriTor.CodecOperationStatus.Ok;
                      if (!cond)
                          dec.Dispose();
                      Precondition.Evaluate(cond, "Failed to initialize decoder.");
                    }

                    return dec;
                }

                case GarriTor.Codec.VP9:
                {
                    VP9Decoder dec = new VP9Decoder();
                    dec.Init(config);
                    {
                      bool cond = config.InitializationStatus == GarriTor.CodecOperationStatus.Ok;
                      if (!cond)
                          dec.Dispose();
                      Precondition.Evaluate(cond, "Failed to initialize decoder.");
                    }

                    return dec;
                }
            }

            // Reached after any break above and for codec values not listed at all.
            return null;
        }

        /// <summary>
        /// Returns the same static object on every call; nothing in this file locks on it.
        /// </summary>
        internal static object GetDecoderInitializationSync()
        {
            return decoderInitSyncObject;
        }

        /// <summary>
        /// Private so the class is used only through its static members.
        /// </summary>
        private VideoDecoderFactory()
        {
        }

        /// <summary>
        /// Created once, when the class is first used, and never replaced.
        /// </summary>
        private static object decoderInitSyncObject = new object();
    }
}
