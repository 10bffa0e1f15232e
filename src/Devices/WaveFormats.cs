using System;

namespace GarriTor.Devices
{
    /// <summary>
    /// The standard formats a wave device reports: rate (11.025, 22.05, 44.1, 48, 96 kHz),
    /// mono or stereo, 8 or 16 bits.
    /// </summary>
    [Flags]
    public enum WaveFormats : uint
    {
        None = 0,
        Mono11kHz8Bit = 0x1,
        Stereo11kHz8Bit = 0x2,
        Mono11kHz16Bit = 0x4,
        Stereo11kHz16Bit = 0x8,
        Mono22kHz8Bit = 0x10,
        Stereo22kHz8Bit = 0x20,
        Mono22kHz16Bit = 0x40,
        Stereo22kHz16Bit = 0x80,
        Mono44kHz8Bit = 0x100,
        Stereo44kHz8Bit = 0x200,
        Mono44kHz16Bit = 0x400,
        Stereo44kHz16Bit = 0x800,
        Mono48kHz8Bit = 0x1000,
        Stereo48kHz8Bit = 0x2000,
        Mono48kHz16Bit = 0x4000,
        Stereo48kHz16Bit = 0x8000,
        Mono96kHz8Bit = 0x10000,
        Stereo96kHz8Bit = 0x20000,
        Mono96kHz16Bit = 0x40000,
        Stereo96kHz16Bit = 0x80000,
    }

    /// <summary>
    /// What a wave output device supports beyond playing.
    /// </summary>
    [Flags]
    public enum WaveDeviceCapabilities : uint
    {
        None = 0,
        Pitch = 0x1,
        PlaybackRate = 0x2,
        Volume = 0x4,
        LeftRightVolume = 0x8,
        Sync = 0x10,
        SampleAccurate = 0x20,
    }
}
