/*
 * Declares the read-write settings of a speech encoder: input format, maximum input length, output
 * bitrate, packet duration, payload type and stream type. SpeechEncoder implements each one by
 * forwarding it to its native encoder.
 */
namespace GarriTor.Encoder
{
    using GarriTor.Helpers;
    
    public interface ISpeechEncoder
    {
        int InputBitsPerSample
        {
            get;
            set;
        }

        int InputChannels
        {
            get;
            set;
        }

        int InputSampleRate
        {
            get;
            set;
        }

        int MaximumInputDataLength
        {
            get;
            set;
        }

        int OutputBitrate
        {
            get;
            set;
        }

        /// <summary>
        /// SpeechEncoder treats this value as milliseconds.
        /// </summary>
        int PacketDuration
        {
            get;
            set;
        }

        int PayloadType
        {
            get;
            set;
        }

        SpeechStreamType StreamType
        {
            get;
            set;
        }
    }
}
