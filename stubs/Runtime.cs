// Stand-in for the Kinect SDK's runtime and sensor, which can't be had here: a plain simulated
// sensor that computes every frame, with only the members that MocKinect calls.
using System;
using System.Diagnostics;
using System.Threading;

namespace Microsoft.Research.Kinect.Nui
{
    [Flags]
    public enum RuntimeOptions
    {
        UseDepthAndPlayerIndex = 1,
        UseColor = 2,
        UseSkeletalTracking = 4,
        UseDepth = 8
    }

    /// <summary>
    /// The simulated sensor. Its streams can be opened only for the options given to Initialize;
    /// once open, they raise their frame events from a timer until Uninitialize, as it does the
    /// skeleton frames once initialized with UseSkeletalTracking.
    /// </summary>
    public class Runtime
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private Timer skeletonTimer;

        public Runtime()
        {
            NuiCamera = new Camera();
            DepthStream = new ImageStream(this, RuntimeOptions.UseDepth | RuntimeOptions.UseDepthAndPlayerIndex, 2,
                frame => DepthFrameReady?.Invoke(this, new ImageFrameReadyEventArgs { ImageFrame = frame }));
            VideoStream = new ImageStream(this, RuntimeOptions.UseColor, 4,
                frame => VideoFrameReady?.Invoke(this, new ImageFrameReadyEventArgs { ImageFrame = frame }));
            SkeletonEngine = new SkeletonEngine(this);
        }

        public Camera NuiCamera { get; private set; }

        public ImageStream DepthStream { get; private set; }

        public ImageStream VideoStream { get; private set; }

        public SkeletonEngine SkeletonEngine { get; private set; }

        public event EventHandler<ImageFrameReadyEventArgs> DepthFrameReady;
        public event EventHandler<ImageFrameReadyEventArgs> VideoFrameReady;
        public event EventHandler<SkeletonFrameReadyEventArgs> SkeletonFrameReady;

        internal RuntimeOptions Options { get; private set; }

        /// <summary>
        /// Milliseconds since the sensor was created, the frames' time stamps.
        /// </summary>
        internal Int64 Milliseconds
        {
            get { return clock.ElapsedMilliseconds; }
        }

        public void Initialize(RuntimeOptions options)
        {
            Options = options;
            skeletonTimer?.Dispose();
            if ((options & RuntimeOptions.UseSkeletalTracking) != 0)
                skeletonTimer = new Timer(state => SkeletonFrameReady?.Invoke(this, new SkeletonFrameReadyEventArgs { SkeletonFrame = SkeletonEngine.ComputeFrame() }), null, 33, 33);
        }

        public void Uninitialize()
        {
            Options = 0;
            skeletonTimer?.Dispose();
            DepthStream.Close();
            VideoStream.Close();
        }
    }

    public class Camera
    {
        public Int32 ElevationAngle { get; set; }

        /// <summary>
        /// Maps a pixel of the 320x240 depth image to the colour resolution by scaling.
        /// </summary>
        public void GetColorPixelCoordinatesFromDepthPixel(ImageResolution colorResolution, ImageViewArea viewArea, Int32 depthX, Int32 depthY, Int16 depthValue, out Int32 colorX, out Int32 colorY)
        {
            var colorSize = ImageStream.SizeOf(colorResolution);
            colorX = depthX * colorSize.Width / 320;
            colorY = depthY * colorSize.Height / 240;
        }
    }
}
