/*
 * Tests the capture layer against the devices present on the machine. The camera tests expect
 * exactly two cameras with fixed names and fixed format lists, and the desktop tests compare their
 * results with Screen.AllScreens and with pixels actually drawn on screen, so they need an
 * interactive desktop. Camera picks a device and a format by its display text. RunDialog drives
 * the modal selection form from a WinForms timer, because ShowSelectionDialog blocks until the
 * form closes. On a running camera, the first GetFrame after each Start returns null and later
 * calls return frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GarriTor;
using GarriTor.Devices;
using Xunit;

namespace GarriTor.Tests
{
    public class DevicesTests
    {
        /// <summary>
        /// The format is matched by its ToString text; Single throws unless exactly one format
        /// matches. The caller owns the returned device and disposes it.
        /// </summary>
        private static VideoCaptureDevice Camera(int device, string format)
        {
            var camera = new VideoCaptureDevice();
            List<VideoCaptureDeviceFormat> formats = camera.SelectDevice(camera.Devices[device]);
            Assert.True(camera.SelectCaptureDeviceFormat(formats.Single(f => f.ToString() == format)));
            return camera;
        }

        [Fact]
        public void CameraCapturesPicturesOfTheChosenFormatAtItsFrameRate()
        {
            using (var camera = new VideoCaptureDevice())
            {
                List<VideoCaptureDeviceInformation> devices = camera.Devices;
                Assert.Equal(new[] { "Virtual Camera 1", "Virtual Camera 2" }, devices.Select(d => d.ToString()));
                // The full format count, taken before BasicMode is set.
                int all = camera.SelectDevice(devices[0]).Count;
                camera.BasicMode = true;
                // With BasicMode on, selecting the same device again gives a shorter list: at
                // least 2 formats, and fewer than the full count.
                List<VideoCaptureDeviceFormat> formats = camera.SelectDevice(devices[0]);
                Assert.InRange(formats.Count, 2, all - 1);
                Assert.True(camera.SelectCaptureDeviceFormat(formats.Single(f => f.ToString() == "160 x 120, 15 fps, RGB24")));

                PictureMediaBuffer sample = null;
                var sampled = new ManualResetEventSlim();
                // Adding and then removing a second handler must leave the first in place; sampled
                // is still set later on.
                EventHandler<VideoCaptureEventArgs> other = (s, e) => { };
                camera.OnSampleAvailable += (s, e) => { sample = e.Sample; sampled.Set(); };
                camera.OnSampleAvailable += other;
                camera.OnSampleAvailable -= other;
                Assert.True(camera.Start());
                // The first GetFrame after Start gives null.
                Assert.Null(camera.GetFrame());
                var clock = Stopwatch.StartNew();
                // 15 fps is about 66 ms a frame, so four frames span at least three gaps. 80% of 3
                // * 66 ms, 158 ms, is the lower bound, which leaves room for timer slack.
                var frames = Enumerable.Range(0, 4).Select(i => Assert.IsAssignableFrom<PictureMediaBuffer>(camera.GetFrame())).ToList();
                Assert.InRange(clock.ElapsedMilliseconds, 3 * 66 * 8 / 10, 5000);
                foreach (PictureMediaBuffer frame in frames)
                {
                    // RGB24 rows are tightly packed: stride 160 * 3 = 480, and the buffer is 57600
                    // bytes.
                    Assert.Equal(new[] { 160, 120, 160 * 3, 160 * 120 * 3 }, new[] { frame.Width, frame.Height, frame.Stride, frame.Buffer.Count });
                    Assert.Equal(PictureFormat.Rgb24, frame.Format);
                }
                // Consecutive frames differ, so GetFrame does not hand back the same picture
                // twice.
                Assert.NotEqual(frames[0].Buffer.ToArray(), frames[1].Buffer.ToArray());
                Assert.True(sampled.Wait(2000));
                Assert.Equal(160 * 120 * 3, sample.Buffer.Count);
                Assert.False(camera.IsDeviceLost);
                camera.Stop();
            }
        }

        /// <summary>
        /// Shows the selection dialog and drives it from a timer that ticks inside its modal loop;
        /// a dialog still open after ten seconds is closed, so the run cannot hang.
        /// </summary>
        private static VideoCaptureDevice RunDialog(Action<Form> drive)
        {
            // driven becomes true on the first tick that finds the form visible, so drive runs
            // only once; later ticks only watch the ten-second limit.
            bool driven = false, timedOut = false;
            Exception error = null;
            var clock = Stopwatch.StartNew();
            // A WinForms timer ticks through the message loop, which the modal dialog pumps, so
            // the handler runs on the UI thread and can touch the form directly.
            using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    var form = Application.OpenForms.OfType<VideoCaptureDeviceSelectionForm>().FirstOrDefault();
                    if (form == null)
                        return;
                    if (!driven && form.Visible)
                    {
                        driven = true;
                        try
                        {
                            drive(form);
                        }
                        catch (Exception ex)
                        {
                            // The error is kept and the form closed so that ShowSelectionDialog
                            // returns; the error is then rethrown on the calling side.
                            error = ex;
                            form.Close();
                        }
                    }
                    else if (clock.ElapsedMilliseconds > 10000)
                    {
                        timedOut = true;
                        form.Close();
                    }
                };
                timer.Start();
                // Blocks until the form is closed, by drive, by an error or by the timeout.
                VideoCaptureDevice device = VideoCaptureDevice.ShowSelectionDialog();
                if (error != null)
                    throw new Exception("Driving the dialog failed", error);
                Assert.True(driven && !timedOut, "The dialog did not show, or stayed open after its button was clicked");
                return device;
            }
        }

        /// <summary>
        /// Searches all nested controls; Single needs exactly one control with that name, and the
        /// cast throws if it is of another type.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// The items' display texts, in list order.
        /// </summary>
        private static string[] Items(ComboBox box)
        {
            return box.Items.Cast<object>().Select(i => i.ToString()).ToArray();
        }

        [Fact]
        public void SelectionDialogListsCamerasAndFormatsAndReturnsTheChosenDevice()
        {
            string[] devices = null, firstFormats = null, secondFormats = null, allFormats = null;
            int selectedDevice = -1, selectedFormat = -1;
            VideoCaptureDevice chosen = RunDialog(form =>
            {
                var deviceBox = Find<ComboBox>(form, "deviceComboBox");
                var formatBox = Find<ComboBox>(form, "formatComboBox");
                devices = Items(deviceBox);
                firstFormats = Items(formatBox);
                selectedDevice = deviceBox.SelectedIndex;
                selectedFormat = formatBox.SelectedIndex;
                // Choosing the second camera refills the format box; it opens in basic mode, with
                // two formats.
                deviceBox.SelectedIndex = 1;
                secondFormats = Items(formatBox);
                // Unchecking basic mode brings back the full list, which adds the YUY2 format.
                Find<CheckBox>(form, "basicModeCheckBox").Checked = false;
                allFormats = Items(formatBox);
                // Index 2 of the full list is "176 x 144, 25 fps, RGB24".
                formatBox.SelectedIndex = 2;
                // button1 confirms, so the dialog returns a device set to the chosen camera and
                // format.
                Find<Button>(form, "button1").PerformClick();
            });
            Assert.Equal(new[] { "Virtual Camera 1", "Virtual Camera 2" }, devices);
            // The dialog opens with the first camera and its first format selected.
            Assert.Equal(new[] { 0, 0 }, new[] { selectedDevice, selectedFormat });
            Assert.Equal(new[] { "640 x 480, 30 fps, RGB24", "320 x 240, 30 fps, RGB24", "320 x 240, 30 fps, NV12", "160 x 120, 15 fps, RGB24" }, firstFormats);
            Assert.Equal(new[] { "352 x 288, 25 fps, NV12", "176 x 144, 25 fps, RGB24" }, secondFormats);
            Assert.Equal(new[] { "352 x 288, 25 fps, NV12", "352 x 288, 25 fps, YUY2", "176 x 144, 25 fps, RGB24" }, allFormats);
            using (chosen)
            {
                Assert.Equal("Virtual Camera 2", chosen.SelectedDevice.ToString());
                Assert.Equal("176 x 144, 25 fps, RGB24", chosen.SelectedFormat.ToString());
            }

            // button2 closes without a choice, and the dialog returns null.
            Assert.Null(RunDialog(form => Find<Button>(form, "button2").PerformClick()));
        }

        [Fact]
        public void DesktopCaptureListsTheScreensAndTheirFormats()
        {
            using (var desktop = new DesktopCapture())
            {
                List<ScreenCaptureDeviceInformation> screens = desktop.GetDeviceList();
                // There is one entry per screen, in the same order and with the same bounds.
                Assert.Equal(Screen.AllScreens.Select(s => s.Bounds), screens.Select(s => s.Bounds));
                List<ScreenCaptureDeviceFormat> formats = desktop.SelectDevice(screens[0]);
                Assert.NotEmpty(formats);
                // Every format has the screen's full size.
                Assert.All(formats, f => Assert.Equal(screens[0].Bounds.Size, new System.Drawing.Size(f.Width, f.Height)));
                Assert.True(desktop.SelectCaptureDeviceFormat(formats[0]));
            }
        }

        // A borderless form of a known colour at a known place, read back from the screen.
        [Fact]
        public void DesktopCaptureGivesTheScreenAsItIs()
        {
            // The form is filled with R 200, G 40, B 90; it is 120 x 80 at (300, 200), so its
            // centre is (360, 240).
            using (var desktop = new DesktopCapture())
            using (var form = new Form { FormBorderStyle = FormBorderStyle.None, BackColor = System.Drawing.Color.FromArgb(200, 40, 90), TopMost = true,
                StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(300, 200), Size = new System.Drawing.Size(120, 80) })
            {
                ScreenCaptureDeviceInformation screen = desktop.GetDeviceList()[0];
                ScreenCaptureDeviceFormat format = desktop.SelectDevice(screen)[0];
                // No frame is given before a format is selected.
                Assert.Null(desktop.GetFrame());
                desktop.SelectCaptureDeviceFormat(format);
                form.Show();
                // Pumps messages for about half a second so the form is painted before the
                // capture.
                for (int i = 0; i < 25; i++)
                {
                    Application.DoEvents();
                    Thread.Sleep(20);
                }
                var first = Assert.IsType<Rgb24PictureMediaBuffer>(desktop.GetFrame());
                var second = Assert.IsType<Rgb24PictureMediaBuffer>(desktop.GetFrame());
                Assert.Equal(new[] { screen.Bounds.Width, screen.Bounds.Height, screen.Bounds.Width * 3 }, new[] { first.Width, first.Height, first.Stride });
                // Byte offset of screen point (360, 240) relative to the screen's origin: for a
                // screen at (0, 0) that is 240 * stride + 360 * 3.
                int at = (240 - screen.Bounds.Y) * first.Stride + (360 - screen.Bounds.X) * 3;
                // Pixels are stored as B, G, R.
                Assert.Equal(new byte[] { 90, 40, 200 }, first.Buffer.Array.Skip(at).Take(3));
                // The first frame starts at zero, and each following frame starts where the last
                // one ended.
                Assert.Equal(TimeSpan.Zero, first.StartTime);
                Assert.Equal(first.EndTime, second.StartTime);
                Assert.True(second.EndTime > second.StartTime);
            }
        }

        [Fact]
        public void AudioDeviceInfoKeepsItsValues()
        {
            var info = new AudioDeviceInfo { Formats = WaveFormats.Stereo44kHz16Bit | WaveFormats.Stereo96kHz16Bit, Supports = WaveDeviceCapabilities.SampleAccurate,
                SupportedFormats = new List<AudioFormat> { new AudioFormat(48000, 2, 16) } };
            Assert.Equal(WaveFormats.Stereo44kHz16Bit | WaveFormats.Stereo96kHz16Bit, info.Formats);
            Assert.Equal(WaveDeviceCapabilities.SampleAccurate, info.Supports);
            // The format fields are uint.
            Assert.Equal(new uint[] { 48000, 2, 16 }, new[] { info.SupportedFormats[0].Frequency, info.SupportedFormats[0].Channels, info.SupportedFormats[0].BitsPerSample });
        }

        [Fact]
        public void GetFrameGivesEachFrameOneBehindAndNothingAfterStop()
        {
            using (VideoCaptureDevice camera = Camera(0, "320 x 240, 30 fps, RGB24"))
            {
                // Before Start there is nothing to return.
                Assert.Null(camera.GetFrame());
                Assert.True(camera.Start());
                Assert.Null(camera.GetFrame());
                // Frame times are contiguous and each has a positive length.
                var frames = Enumerable.Range(0, 3).Select(i => camera.GetFrame()).ToList();
                for (int i = 0; i < frames.Count; i++)
                {
                    Assert.True(frames[i].StartTime < frames[i].EndTime);
                    if (i > 0)
                        Assert.Equal(frames[i - 1].EndTime, frames[i].StartTime);
                }

                camera.Stop();
                // After Stop, GetFrame gives null; a restart again gives null first and a frame on
                // the next call.
                Assert.Null(camera.GetFrame());
                Assert.True(camera.Start());
                Assert.Null(camera.GetFrame());
                Assert.NotNull(camera.GetFrame());
            }
        }
    }
}
