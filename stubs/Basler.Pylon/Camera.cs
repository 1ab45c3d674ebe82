// Stand-in for Basler's pylon .NET SDK (Basler.Pylon.dll): emulated cameras, found through the
// environment variable PYLON_STUB_CAMERAS, since no camera or SDK is had here. See README.md.
using System;
using System.Collections.Generic;

namespace Basler.Pylon
{
    public static class CameraInfoKey
    {
        public const string SerialNumber = "SerialNumber";
    }

    public interface ICameraInfo
    {
        string this[string key] { get; }
    }

    class CameraInfo : ICameraInfo
    {
        internal string SerialNumber;
        internal int Width, Height;
        internal Version Sfnc;

        public string this[string key]
        {
            get { return key == CameraInfoKey.SerialNumber ? SerialNumber : null; }
        }
    }

    public static class CameraFinder
    {
        /// <summary>Lists the cameras of PYLON_STUB_CAMERAS, "serial,width,height,sfnc" split by ';', in the order given.</summary>
        public static List<ICameraInfo> Enumerate()
        {
            List<ICameraInfo> cameras = new List<ICameraInfo>();
            string entries = Environment.GetEnvironmentVariable("PYLON_STUB_CAMERAS") ?? "";
            foreach (string entry in entries.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = entry.Split(',');
                cameras.Add(new CameraInfo
                {
                    SerialNumber = fields[0].Trim(),
                    Width = int.Parse(fields[1]),
                    Height = int.Parse(fields[2]),
                    Sfnc = new Version(fields[3])
                });
            }
            return cameras;
        }
    }

    public class Camera
    {
        // Like a real device, a camera is opened by one Camera at a time.
        static readonly HashSet<string> openSerialNumbers = new HashSet<string>();
        readonly string serialNumber;
        readonly Version sfnc;
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        internal bool IsOpen;
        internal bool SingleFrame;

        public event EventHandler<EventArgs> CameraOpened;

        public Camera(string serialNumber)
        {
            CameraInfo info = (CameraInfo)CameraFinder.Enumerate().Find(c => c[CameraInfoKey.SerialNumber] == serialNumber);
            if (info == null)
                throw new ArgumentException("No camera with serial number " + serialNumber + " found.");
            this.serialNumber = serialNumber;
            sfnc = info.Sfnc;
            Add(PLCamera.Width, 16, info.Width, 1, info.Width);
            Add(PLCamera.Height, 16, info.Height, 1, info.Height);
            Add(PLCameraInstance.MaxNumBuffer, 1, 256, 1, 10);
            if (sfnc < new Version(2, 0, 0))
            {
                Add(PLCamera.ExposureTimeRaw, 100, 1000000, 1, 5000);
                Add(PLCamera.GainRaw, 0, 500, 1, 0);
            }
            else
            {
                Add(PLCamera.ExposureTime, 20.0, 1000000.0, 1.0, 5000.0);
                Add(PLCamera.Gain, 0.0, 24.0, 0.1, 0.0);
            }
            Parameters = new ParameterCollection(this);
            StreamGrabber = new StreamGrabber(this);
        }

        void Add<T>(ParameterName<T> name, T minimum, T maximum, T increment, T value) where T : IComparable<T>
        {
            parameters[name.Name] = new Parameter<T>(name.Name, minimum, maximum, increment, value);
        }

        internal Parameter<T> Find<T>(ParameterName<T> name) where T : IComparable<T>
        {
            object parameter;
            if (!IsOpen)
                throw new InvalidOperationException("The camera is not open.");
            if (!parameters.TryGetValue(name.Name, out parameter))
                throw new InvalidOperationException("The camera has no parameter " + name.Name + ".");
            return (Parameter<T>)parameter;
        }

        public ParameterCollection Parameters { get; private set; }

        public StreamGrabber StreamGrabber { get; private set; }

        public bool CanWaitForFrameTriggerReady
        {
            get { return IsOpen; }
        }

        public Version GetSfncVersion()
        {
            return sfnc;
        }

        public void Open()
        {
            if (!IsOpen && !openSerialNumbers.Add(serialNumber))
                throw new InvalidOperationException("The camera " + serialNumber + " is already open.");
            IsOpen = true;
            if (CameraOpened != null)
                CameraOpened(this, EventArgs.Empty);
        }

        public void Close()
        {
            if (IsOpen)
                openSerialNumbers.Remove(serialNumber);
            IsOpen = false;
        }
    }

    public static class Configuration
    {
        /// <summary>A CameraOpened handler that sets the camera to single-frame acquisition.</summary>
        public static void AcquireSingleFrame(object sender, EventArgs e)
        {
            ((Camera)sender).SingleFrame = true;
        }
    }
}
