/*
 * Maps a Codec value to a new encoder instance owned by the caller, returning null for codecs it
 * does not handle.
 */
using GarriTor.Encoder;
using System.Text;

namespace GarriTor.Encoder
{
    public class AudioEncoderFactory
    {
        /// <summary>
        /// Private so the class is used only through its static method.
        /// </summary>
        private AudioEncoderFactory()
        { }
        public static IAudioEncoderBase CreateEncoder(Codec codec)
        {
            switch (codec)
            {
                case Codec.WMA_Pro:
                    return new WMAProEncoder();
                // WMA_V9 also maps to WMAProEncoder, whose Codec is then set to WMA_V9.
                case Codec.WMA_V9:
                    return new WMAProEncoder { Codec = Codec.WMA_V9 };
                case Codec.AAC:
                    return new AACEncoder();
                case Codec.MP3:
                    return new MP3Encoder();
                case Codec.Vorbis:
                    return new VorbisEncoder();
                case Codec.Opus:
                    return new OpusEncoder();
                // Any Codec not listed above falls here, so callers must check for null.
                default:
                    return null;
            }
        }
    }
}
