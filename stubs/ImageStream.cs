// Stand-in for the Kinect SDK's runtime and sensor, which can't be had here: the image streams
// and frames of a plain simulated sensor, with only the members that MocKinect calls.
using System;
using System.Threading;

namespace Microsoft.Research.Kinect.Nui
{
    public enum ImageStreamType
    {
        Depth,
        Video
    }

    public enum ImageResolution
    {
        Resolution80x60,
        Resolution320x240,
        Resolution640x480,
        Resolution1280x1024
    }

    public enum ImageType
    {
        Depth,
        Color
    }

    public struct ImageViewArea
    {
    }

    public struct PlanarImage
    {
        public Int32 Width;
        public Int32 Height;
        public Int32 BytesPerPixel;
        public Byte[] Bits;
    }

    public class ImageFrame
    {
        public Int32 FrameNumber { get; set; }
        public Int64 Timestamp { get; set; }
        public ImageType Type { get; set; }
        public PlanarImage Image { get; set; }
    }

    public class ImageFrameReadyEventArgs : EventArgs
    {
        public ImageFrame ImageFrame { get; set; }
    }

    /// <summary>
    /// Computes each frame from its number, so that two frames differ.
    /// </summary>
    public class ImageStream
    {
        private readonly Runtime runtime;
        private readonly RuntimeOptions options;
        private readonly Int32 bytesPerPixel;
        private readonly Action<ImageFrame> frameReady;
        private Timer timer;
        private Int32 frameNumber;
        private ImageResolution resolution;
        private ImageType type;

        internal ImageStream(Runtime runtime, RuntimeOptions options, Int32 bytesPerPixel, Action<ImageFrame> frameReady)
        {
            this.runtime = runtime;
            this.options = options;
            this.bytesPerPixel = bytesPerPixel;
            this.frameReady = frameReady;
        }

        internal static (Int32 Width, Int32 Height) SizeOf(ImageResolution resolution)
        {
            switch (resolution)
            {
                case ImageResolution.Resolution80x60: return (80, 60);
                case ImageResolution.Resolution320x240: return (320, 240);
                case ImageResolution.Resolution640x480: return (640, 480);
                default: return (1280, 1024);
            }
        }

        /// <summary>
        /// Throws unless the Runtime was initialized with this stream's option; raises a frame
        /// about 30 times a second from then on.
        /// </summary>
        public void Open(ImageStreamType streamType, Int32 poolSize, ImageResolution resolution, ImageType image)
        {
            // Open ignores streamType and poolSize here, which the SDK uses to choose the stream
            // and the number of frame buffers.
            if ((runtime.Options & options) == 0)
                throw new InvalidOperationException("The Runtime was not initialized with " + options + ".");
            this.resolution = resolution;
            type = image;
            Close();
            timer = new Timer(state => frameReady(ComputeFrame()), null, 33, 33);
        }

        /// <summary>
        /// millisecondsWait is ignored in this stub, which computes the frame at once; the SDK's
        /// GetNextFrame waits up to that time for the sensor's next frame.
        /// </summary>
        public ImageFrame GetNextFrame(Int32 millisecondsWait)
        {
            if (timer == null)
                throw new InvalidOperationException("The stream is not open.");
            return ComputeFrame();
        }

        private ImageFrame ComputeFrame()
        {
            Int32 number = Interlocked.Increment(ref frameNumber);
            var size = SizeOf(resolution);
            Byte[] bits = new Byte[size.Width * size.Height * bytesPerPixel];
            for (Int32 i = 0; i < bits.Length; i++)
                bits[i] = (Byte)(number + i);
            return new ImageFrame
            {
                FrameNumber = number,
                Timestamp = runtime.Milliseconds,
                Type = type,
                Image = new PlanarImage { Width = size.Width, Height = size.Height, BytesPerPixel = bytesPerPixel, Bits = bits }
            };
        }

        internal void Close()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }
    }
}
