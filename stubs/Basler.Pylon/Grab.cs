// Stand-in for Basler's pylon .NET SDK (Basler.Pylon.dll): grabbing from the emulated camera, which
// draws a colour gradient, and pixel conversion. See README.md.
using System;
using System.Threading;

namespace Basler.Pylon
{
    public enum TimeoutHandling { Return }

    public enum PixelType { RGB8packed, BGR8packed }

    public enum ImageOrientation { TopDown }

    public interface IGrabResult : IDisposable
    {
        bool GrabSucceeded { get; }
    }

    public interface IImage
    {
        object PixelData { get; }
        PixelType PixelTypeValue { get; }
        int Width { get; }
        int Height { get; }
        int PaddingX { get; }
        ImageOrientation Orientation { get; }
    }

    class GrabResult : IGrabResult, IImage
    {
        // An emulated grab either succeeds or, on a timeout, gives no result.
        public bool GrabSucceeded { get { return true; } }
        public object PixelData { get; set; }
        public PixelType PixelTypeValue { get { return PixelType.RGB8packed; } }
        public int Width { get; set; }
        public int Height { get; set; }
        public int PaddingX { get { return 0; } }
        public ImageOrientation Orientation { get { return ImageOrientation.TopDown; } }

        public void Dispose()
        {
            PixelData = null;
        }
    }

    public class StreamGrabber
    {
        readonly Camera camera;
        int frame;

        internal StreamGrabber(Camera camera)
        {
            this.camera = camera;
        }

        /// <summary>
        /// Exposes for the current exposure time and returns the next frame: pixel (x, y) has
        /// R = 255*x/(width-1), G = 255*y/(height-1) and B = 25*frame % 256. An exposure longer
        /// than the timeout gives null after the timeout.
        /// </summary>
        public IGrabResult GrabOne(int timeoutMs, TimeoutHandling timeoutHandling)
        {
            if (!camera.IsOpen || !camera.SingleFrame)
                throw new InvalidOperationException("The camera is not open for single-frame acquisition.");
            double exposureUs = camera.GetSfncVersion() < new Version(2, 0, 0)
                ? camera.Parameters[PLCamera.ExposureTimeRaw].GetValue()
                : camera.Parameters[PLCamera.ExposureTime].GetValue();
            if (exposureUs > timeoutMs * 1000.0)
            {
                Thread.Sleep(timeoutMs);
                return null;
            }
            Thread.Sleep(TimeSpan.FromTicks((long)(exposureUs * 10)));

            int width = (int)camera.Parameters[PLCamera.Width].GetValue();
            int height = (int)camera.Parameters[PLCamera.Height].GetValue();
            byte[] pixels = new byte[width * height * 3];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 3;
                    pixels[i] = (byte)(255 * x / (width - 1));
                    pixels[i + 1] = (byte)(255 * y / (height - 1));
                    pixels[i + 2] = (byte)(25 * frame % 256);
                }
            }
            frame++;
            return new GrabResult { PixelData = pixels, Width = width, Height = height };
        }

        /// <summary>Stops grabbing; GrabOne grabs no more than its one frame, so nothing is left running.</summary>
        public void Stop()
        {
        }
    }

    public class PixelDataConverter
    {
        public PixelType OutputPixelFormat { get; set; }

        /// <summary>Converts packed 3-byte pixels, swapping the first and third byte between RGB and BGR.</summary>
        public void Convert(byte[] buffer, byte[] pixelData, PixelType pixelType, int width, int height, int paddingX, ImageOrientation orientation)
        {
            int first = pixelType == OutputPixelFormat ? 0 : 2;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int from = y * (width * 3 + paddingX) + x * 3, to = (y * width + x) * 3;
                    buffer[to] = pixelData[from + first];
                    buffer[to + 1] = pixelData[from + 1];
                    buffer[to + 2] = pixelData[from + 2 - first];
                }
            }
        }
    }
}
