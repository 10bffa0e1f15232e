using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace GarriTor.Devices
{
    /// <summary>
    /// One screen of the running display, with its bounds on the desktop.
    /// </summary>
    public class ScreenCaptureDeviceInformation : VideoCaptureDeviceInformation
    {
        public ScreenCaptureDeviceInformation(string name, string displayName, Rectangle bounds)
            : base(name, displayName)
        {
            Bounds = bounds;
        }

        public Rectangle Bounds { get; private set; }
    }

    /// <summary>
    /// A capture format of a screen: the whole screen in RGB24 at one frame rate.
    /// </summary>
    public class ScreenCaptureDeviceFormat : VideoCaptureDeviceFormat
    {
        public ScreenCaptureDeviceFormat(int id, int width, int height, float framerate)
            : base(id, width, height, framerate, "RGB24")
        {
        }
    }

    /// <summary>
    /// The screens and their capture formats, read from WinForms' Screen.
    /// </summary>
    public static class ScreenInformation
    {
        private static readonly float[] FrameRates = { 30, 15, 5 };

        public static List<ScreenCaptureDeviceInformation> GetScreenDevices()
        {
            var devices = new List<ScreenCaptureDeviceInformation>();
            Screen[] screens = Screen.AllScreens;
            for (int i = 0; i < screens.Length; i++)
            {
                Rectangle b = screens[i].Bounds;
                string displayName = string.Format("Screen {0} ({1} x {2} at {3}, {4}{5})", i + 1, b.Width, b.Height, b.X, b.Y,
                    screens[i].Primary ? ", primary" : "");
                devices.Add(new ScreenCaptureDeviceInformation(screens[i].DeviceName, displayName, b));
            }
            return devices;
        }

        public static List<ScreenCaptureDeviceFormat> GetScreenFormats(ScreenCaptureDeviceInformation device)
        {
            var formats = new List<ScreenCaptureDeviceFormat>();
            for (int id = 0; id < FrameRates.Length; id++)
            {
                formats.Add(new ScreenCaptureDeviceFormat(id, device.Bounds.Width, device.Bounds.Height, FrameRates[id]));
            }
            return formats;
        }
    }

    /// <summary>
    /// The native desktop capture: 16 bytes, as DesktopCapture allocates them. Init marks it set
    /// up and notes the number of screens; capture reads an area of the screen; end clears it.
    /// </summary>
    public unsafe struct InternalDesktopCapture
    {
        private long initialized;

        private long screenCount;

        public InternalDesktopCapture* CDesktopCapture_init()
        {
            initialized = 1;
            screenCount = Screen.AllScreens.Length;
            fixed (InternalDesktopCapture* self = &this)
            {
                return self;
            }
        }

        /// <summary>
        /// The area of the screen as it is now, in a 24-bit bitmap; null when the screen cannot be
        /// read.
        /// </summary>
        public Bitmap CDesktopCapture_capture(Rectangle area)
        {
            var bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format24bppRgb);
            try
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
                }
                return bitmap;
            }
            catch (Exception e) when (e is Win32Exception || e is InvalidOperationException)
            {
                // Windows refuses a locked or secure desktop; X11 gives no image of the area.
                bitmap.Dispose();
                return null;
            }
        }

        public void CDesktopCapture_end()
        {
            initialized = 0;
            screenCount = 0;
        }
    }
}
