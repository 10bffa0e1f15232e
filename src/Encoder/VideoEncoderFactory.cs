/*
 * Maps a codec value to a new instance of its encoder class. MPEG1, MPEG2, WMV1, WMV2 and any
 * unlisted value fall through to return null, so callers must check the result. WMV3 maps to
 * VC1Encoder.
 */
using System.Text;

namespace GarriTor.Encoder
{
    /// <summary>
    /// The constructor is private, so the class is used only through its static method.
    /// </summary>
    public class VideoEncoderFactory
    {
        // Methods

        public static IVideoEncoderBase CreateEncoder(Codec codec)
        {
            switch (codec)
            {
                case Codec.CODEC_H263:
                    {
                        return new H263Encoder();
                    }
                case Codec.CODEC_MPEG1:
                case Codec.CODEC_MPEG2:
                    {
                        // No encoder exists for MPEG1 or MPEG2; break leads to the null return.
                        break;
                    }
                case Codec.CODEC_MPEG4:
                    {
                        return new MPEG4Encoder();
                    }
                case Codec.CODEC_H264:
                    {
                        return new H264Encoder();
                    }
                case Codec.CODEC_H265:
                    {
                        return new H265Encoder();
                    }
                case Codec.CODEC_WMV1:
                case Codec.CODEC_WMV2:
                    {
                        // WMV1 and WMV2 also break and return null.
                        break;
                    }
                case Codec.CODEC_WMV3:
                    {
                        return new VC1Encoder();
                    }
                case Codec.CODEC_VP8:
                    {
                        return new VP8Encoder();
                    }
                case Codec.CODEC_VP9:
                    {
                        return new VP9Encoder();
                    }
                default:
                    {
                        break;
                    }
            }
            // Reached for every codec without a matching encoder.
            return null;
        }

        // Constructors

        VideoEncoderFactory()
        {
        }
    }
}
