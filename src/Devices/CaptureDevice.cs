using System;

namespace GarriTor.Devices
{
    /// <summary>
    /// Base of the capture devices: the device and the format chosen last. The screen types
    /// derive from the video-capture types, so one pair of fields serves both kinds of device.
    /// </summary>
    public abstract class CaptureDevice : IDisposable
    {
        protected VideoCaptureDeviceInformation selectedDevice;

        protected VideoCaptureDeviceFormat selectedFormat;

        /// <summary>
        /// The next captured picture. A device that serves no frames gives null.
        /// </summary>
        public virtual MediaBuffer<byte> GetFrame()
        {
            return null;
        }

        public abstract void Dispose();
    }

    /// <summary>
    /// A capture device: the name it is selected by and the name shown to the user.
    /// </summary>
    public class VideoCaptureDeviceInformation
    {
        public VideoCaptureDeviceInformation(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        public string Name { get; private set; }

        public string DisplayName { get; private set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// One format of a capture device. ID is the device's own number for it; SubType names the
    /// sample layout (RGB24, NV12, YUY2 ...).
    /// </summary>
    public class VideoCaptureDeviceFormat
    {
        public VideoCaptureDeviceFormat(int id, int width, int height, float framerate, string subType)
        {
            ID = id;
            Width = width;
            Height = height;
            Framerate = framerate;
            SubType = subType;
        }

        public int ID { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public float Framerate { get; private set; }

        public string SubType { get; private set; }

        /// <summary>
        /// As the selection dialog lists it, e.g. "640 x 480, 30 fps, RGB24".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} x {1}, {2:0.##} fps, {3}", Width, Height, Framerate, SubType);
        }
    }
}
