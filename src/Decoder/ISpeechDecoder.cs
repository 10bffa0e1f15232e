using System;

namespace GarriTor.Decoder
{
    /// <summary>
    /// Speech decoder settings contract, the decoder's counterpart of ISpeechEncoder.
    /// </summary>
    public interface ISpeechDecoder : IDisposable
    {
        int Bitrate { get; set; }

        int MaximumInputDataLength { get; set; }

        SpeechStreamType StreamType { get; set; }

        OffsetBuffer<byte> Decode(OffsetBuffer<byte> buffer);
    }

    /// <summary>
    /// A codec-specific setting handed to the native decoder with SetCodec; none of the codecs
    /// here takes one.
    /// </summary>
    public enum SpeechDecoderCodecSpecificValue
    {
        None,
    }
}
