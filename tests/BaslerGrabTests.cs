/*
 * Tests the BaslerGrab form against emulated cameras described in PYLON_STUB_CAMERAS: opening by
 * serial rank, grabbing frames, reading and setting exposure and gain, and the buttons. Each test
 * first sets the cameras, then calls BaslerGrab's members or clicks its buttons. A timer closes
 * every message box and keeps its text, so tests check both return values and the errors shown.
 * Parallel runs are off because the cameras come from a process-wide environment variable and the
 * stub keeps a static set of open serial numbers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Basler.Pylon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BaslerGrab.Tests
{
    public class BaslerGrabTests : IDisposable
    {
        readonly BaslerGrab grab = new BaslerGrab();
        readonly List<string> messages = new List<string>();
        /// <summary>
        /// Ticks every 50 ms, but fires only while the test's thread pumps messages, as a modal
        /// message box does.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 50 };

        // Gives the cameras, then starts a timer on the test's thread that, while a call waits on a
        // message box, closes it and keeps its text in messages.
        void Cameras(string entries)
        {
            Environment.SetEnvironmentVariable("PYLON_STUB_CAMERAS", entries);
            // Depends on a non-public nested MessageBoxForm type with a msgbox_text field in the
            // Windows Forms build in use.
            FieldInfo text = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic)
                .GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            timer.Tick += (sender, e) =>
            {
                // ToList takes a copy first, because closing a box removes it from OpenForms
                // during the loop.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    messages.Add((string)text.GetValue(box));
                    box.Close();
                }
            };
            timer.Start();
        }

        void Click(string button)
        {
            ((Button)grab.Controls[button]).PerformClick();
        }

        /// <summary>
        /// xUnit makes a fresh instance for each test and disposes it afterwards, so each test has
        /// its own form and timer.
        /// </summary>
        public void Dispose()
        {
            timer.Dispose();
            grab.Dispose();
        }

        [Fact]
        public void OpenCameraOpensByRankInSerialOrderWithOneBufferAndTrimmedSize()
        {
            // The list is not in serial order, and rank 0 must give 21234567, the lower serial.
            // The 1282x1026 sensor is expected back as 1280x1024.
            Cameras("40001230,640,480,1.0.0;21234567,1282,1026,2.0.0");
            Assert.True(grab.OpenCamera(0));
            Assert.Equal("21234567", grab.serialno);
            Assert.Equal(new Size(1280, 1024), grab.imgsz);
            // Reads the private camera field to check that MaxNumBuffer, which the stub starts at
            // 10, was set to 1.
            Camera camera = (Camera)typeof(BaslerGrab).GetField("camera", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(grab);
            Assert.Equal(1, camera.Parameters[PLCameraInstance.MaxNumBuffer].GetValue());
            // Opening the same rank again still succeeds with no message, although the stub
            // refuses to open one serial twice at once.
            Assert.True(grab.OpenCamera(0));
            Assert.Empty(messages);

            // Rank 2 lies past the two listed cameras, so it fails with one message.
            Assert.False(grab.OpenCamera(2));
            Assert.Equal(new[] { "Basler camera for s/n order 2 not found." }, messages);
        }

        [Fact]
        public void GetImageGivesBgrFramesAndNullOnTimeout()
        {
            Cameras("21234567,1282,1026,2.0.0");
            grab.OpenCamera(0);
            byte[] frame = grab.GetImage(1000);
            Assert.Equal(1280 * 1024 * 3, frame.Length);
            // Frames come back in BGR order. At pixel (1279, 0) the stub draws R = 255, G = 0, B =
            // 0, which arrives as 0, 0, 255. At (0, 1023) it draws G = 255.
            Assert.Equal(new byte[] { 0, 0, 255 }, frame.Skip(1279 * 3).Take(3));
            Assert.Equal(new byte[] { 0, 255, 0 }, frame.Skip(1023 * 1280 * 3).Take(3));
            // The second grab has frame counter 1, so blue is 25*1 = 25, and it comes first.
            Assert.Equal(new byte[] { 25, 0, 0 }, grab.GetImage(1000).Take(3));

            // An exposure of 1000000 µs exceeds the 50 ms timeout, so the stub waits and returns
            // null, which GetImage passes on without a message.
            Assert.Equal(0, grab.SetExposure(1000000));
            Assert.Null(grab.GetImage(50));
            Assert.Empty(messages);
        }

        [Fact]
        public void AcquireButtonShowsTenFramesAndTheRate()
        {
            Cameras("21234567,1282,1026,2.0.0");
            grab.Show();
            Click("btnOpen");
            Click("btnAcquire");
            Image shown = ((PictureBox)grab.Controls["pictureBox1"]).Image;
            Assert.Equal(new Size(1280, 1024), shown.Size);
            // After ten frames the last one shown has counter 9, so B = 25*9 = 225, and R = 255 at
            // x = 1279.
            Assert.Equal(Color.FromArgb(255, 0, 225).ToArgb(), ((Bitmap)shown).GetPixel(1279, 0).ToArgb());
            Assert.Matches(@"^\d+\.\d\d, \d+\.\d\d fps$", Assert.Single(messages));
            Click("btnAcquire");
            // A second acquire disposes the earlier image, so reading its Width throws
            // ArgumentException, as a disposed GDI+ Image does.
            Assert.Throws<ArgumentException>(() => shown.Width);
        }

        [Fact]
        public void ExposureReadsAndSetsExposureTimeAndRefusesOutOfRange()
        {
            Cameras("21234567,1282,1026,2.0.0");
            grab.OpenCamera(0);
            // The keys min, max, step and current map to the ExposureTime node's range 20 to
            // 1000000, increment 1 and starting value 5000.
            Assert.Equal(new[] { 20.0, 1000000.0, 1.0, 5000.0 }, new[] { "min", "max", "step", "current" }.Select(grab.GetExposure));
            Assert.Equal(0, grab.SetExposure(1234.5));
            Assert.Equal(1234.5, grab.GetExposure("current"));
            // An unknown key gives -99999 and shows no message.
            Assert.Equal(-99999, grab.GetExposure("average"));
            Assert.Empty(messages);

            // 5 µs is below the minimum of 20, so SetExposure returns -1, shows one message, and
            // leaves the value at 1234.5.
            Assert.Equal(-1, grab.SetExposure(5));
            Assert.Single(messages);
            Assert.Equal(1234.5, grab.GetExposure("current"));
        }

        [Fact]
        public void GainReadsAndSetsGainAndIsQuietOnAClosedCamera()
        {
            Cameras("21234567,1282,1026,2.0.0");
            grab.OpenCamera(0);
            Assert.Equal(new[] { 0.0, 24.0, 0.1, 0.0 }, new[] { "min", "max", "step", "current" }.Select(grab.GetGain));
            Assert.Equal(0, grab.SetGain(6.5));
            Assert.Equal(6.5, grab.GetGain("current"));

            // Once Terminate has closed the camera, reads return -99999 quietly.
            grab.Terminate();
            Assert.Equal(-99999, grab.GetGain("current"));
            Assert.Empty(messages);
        }

        [Fact]
        public void OlderCamerasUseTheRawNodesAndTruncate()
        {
            // SFNC 1.0.0 makes the stub offer only the long nodes ExposureTimeRaw and GainRaw. So
            // 1000.9 reads back as 1000, 3.7 as 3, and the gain maximum is 500.
            Cameras("4000123,640,480,1.0.0");
            grab.OpenCamera(0);
            Assert.Equal(0, grab.SetExposure(1000.9));
            Assert.Equal(1000, grab.GetExposure("current"));
            Assert.Equal(500, grab.GetGain("max"));
            Assert.Equal(0, grab.SetGain(3.7));
            Assert.Equal(3, grab.GetGain("current"));
            Assert.Empty(messages);
        }

        [Fact]
        public void CloseButtonClosesTheCameraAndTerminateBeforeOpenDoesNothing()
        {
            Cameras("21234567,1282,1026,2.0.0");
            // Terminate before any open must neither throw nor show a message.
            grab.Terminate();
            grab.OpenCamera(0);
            grab.Show();
            Click("btnClose");
            // After btnClose the camera is closed, so the stub's GrabOne throws, and GetImage
            // shows that text and returns null.
            Assert.Null(grab.GetImage(1000));
            Assert.Equal(new[] { "The camera is not open for single-frame acquisition." }, messages);
        }
    }
}
