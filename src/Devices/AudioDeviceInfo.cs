/*
 * Plain data holders for an audio device description and its formats; the properties store and
 * return values with no checks.
 */
using System;
using System.Collections.Generic;

namespace GarriTor.Devices
{
    /// <summary>
    /// One sample rate, channel count and bit depth combination; the constructor takes them in that
    /// order.
    /// </summary>
    public class AudioFormat
    {
        public UInt32 Frequency;
        public UInt32 Channels;
        public UInt32 BitsPerSample;

        public AudioFormat(UInt32 Freq, UInt32 Chan, UInt32 BpS)
        {
            this.Frequency = Freq;
            this.Channels = Chan;
            this.BitsPerSample = BpS;
        }
    }

    public class AudioDeviceInfo
    {
        /// <summary>
        /// Backing fields for the properties below; each starts at its type default.
        /// </summary>
        string name;
        UInt32 index;
        UInt32 channels;
        UInt32 manufacturerId;
        UInt32 productId;
        UInt32 driverVersion;
        WaveFormats formats;
        WaveDeviceCapabilities supports;
        /// <summary>
        /// Null until a caller assigns it; the getter returns the same list instance, so changes
        /// made through it are seen by every holder.
        /// </summary>
        List<AudioFormat> supportedFormats;

        public string Name { get { return name; } set { name = value; } }
        public UInt32 Index { get { return index; } set { index = value; } }
        public UInt32 Channels { get { return channels; } set { channels = value; } }
        public UInt32 ManufacturerId { get { return manufacturerId; } set { manufacturerId = value; } }
        public UInt32 ProductId { get { return productId; } set { productId = value; } }
        public UInt32 DriverVersion { get { return driverVersion; } set { driverVersion = value; } }
        public WaveFormats Formats { get { return formats; } set { formats = value; } }
        public WaveDeviceCapabilities Supports { get { return supports; } set { supports = value; } }
        public List<AudioFormat> SupportedFormats { get { return supportedFormats; } set { supportedFormats = value; } }
    }
}
