using System;
using Microsoft.Research.Kinect.Nui;
using MocKinect.Proxies;

namespace MocKinect
{
	public class KinectRuntimeProxy
	{

        public CameraProxy NuiCamera { get; private set; }

        public ImageStreamProxy DepthStream { get; private set; }

        public ImageStreamProxy VideoStream { get; private set; }

        public SkeletonStreamProxy SkeletonEngine { get; private set; }


		internal MocKinectMode MockMode;

        public Runtime RealKinectRuntime;

		/// <summary>
		/// The stream proxies are built before SetMode because SetMode opens their record or replay
		/// files.
		/// </summary>
		public KinectRuntimeProxy(MocKinectMode mockMode)
		{
			NuiCamera = new CameraProxy(this);
			DepthStream = new ImageStreamProxy(this, ImageStreamType.Depth);
			VideoStream = new ImageStreamProxy(this, ImageStreamType.Video);
			SkeletonEngine = new SkeletonStreamProxy(this);

			SetMode(mockMode);
		}

		public void SetMode(MocKinectMode mockMode)
		{
			// A repeated mode is ignored, so files are not reopened and a record file is not
			// truncated again.
			if (MockMode == mockMode)
				return;

			MockMode = mockMode;

			// Each stream closes its current file first, then opens its own file only in Record or
			// Replay mode.
			VideoStream.InitPlaybackFile(MockMode);
			DepthStream.InitPlaybackFile(MockMode);
			SkeletonEngine.InitPlaybackFile(MockMode);

			// Both None and Record need the real device; Replay never creates a Runtime here.
			if (MockMode == MocKinectMode.None || MockMode == MocKinectMode.Record)
			{
				if (RealKinectRuntime == null)
					RealKinectRuntime = new Runtime();

				// Passes the last options given to Initialize; before any Initialize call this is
				// the default RuntimeOptions value.
				Initialize(runtimeOptions);
			}
		}


		public event EventHandler<ImageFrameReadyEventArgs> VideoFrameReady;
		public event EventHandler<ImageFrameReadyEventArgs> DepthFrameReady;
		public event EventHandler<SkeletonFrameReadyEventArgs> SkeletonFrameReady;

		/// <summary>
		/// Relays a frame from the real runtime to this proxy's subscribers, keeping the original
		/// sender.
		/// </summary>
		internal void kinectRuntime_VideoFrameReady(object sender, ImageFrameReadyEventArgs e)
		{
            if (VideoFrameReady != null)
                VideoFrameReady(sender, e); // Mock
		}

		internal void kinectRuntime_DepthFrameReady(object sender, ImageFrameReadyEventArgs e)
		{
            if (DepthFrameReady != null)
                DepthFrameReady(sender, e); // Mock
		}

		internal void kinectRuntime_SkeletonFrameReady(object sender, SkeletonFrameReadyEventArgs e)
		{
            if (SkeletonFrameReady != null)
                SkeletonFrameReady(sender, e); // Mock
		}

        /// <summary>
        /// Reads the event into a local first so a concurrent unsubscribe cannot null it between
        /// the check and the call.
        /// </summary>
        internal bool HasVideoInvokations()
        {
            var actionsVideo = VideoFrameReady;
            return actionsVideo != null && actionsVideo.GetInvocationList().Length > 0;
        }

        internal bool HasDepthInvokations()
        {
            var actionsDepth = DepthFrameReady;
            return actionsDepth != null && actionsDepth.GetInvocationList().Length > 0;
        }

        internal bool HasSkeletonInvokations()
        {
            var actionsSkeleton = SkeletonFrameReady;
            return actionsSkeleton != null && actionsSkeleton.GetInvocationList().Length > 0;
        }

		#region runtime

		/// <summary>
		/// Kept so a later switch back to None or Record can initialize a new Runtime with the same
		/// options.
		/// </summary>
		RuntimeOptions runtimeOptions;

        /// <summary>
        /// Initializes the instance of the Runtime object. Call this method before using the Runtime object.
        /// </summary>
        /// <param name="options">Options for which subsystems to initialize.</param>
		public void Initialize(RuntimeOptions options)
		{
			runtimeOptions = options;

            // Outside Replay, initializes the real Runtime with these options: the one SetMode
            // created, or a new one when there is none.
            if (MockMode != MocKinectMode.Replay)
            {
                if (RealKinectRuntime == null)
                    RealKinectRuntime = new Runtime();

                // Failures such as no device attached are swallowed, so the proxy stays usable
                // without hardware.
                try
                {
                    RealKinectRuntime.Initialize(runtimeOptions);
                }
                catch (Exception)
                {
                }

                // As Open does for the image frames, the device handler is registered only if the
                // application subscribed before, and removed first so it is never registered twice.
                if (HasSkeletonInvokations())
                {
                    RealKinectRuntime.SkeletonFrameReady -= kinectRuntime_SkeletonFrameReady;
                    RealKinectRuntime.SkeletonFrameReady += kinectRuntime_SkeletonFrameReady; // Register
                }
            }
		}

        /// <summary>
        /// Terminates all use of the Runtime object and releases the instance so a new instance may be initialized.
        /// </summary>
		public void Uninitialize()
		{
			// Clearing the reference lets the next SetMode or Initialize create a fresh Runtime.
			if (RealKinectRuntime != null)
			{
				RealKinectRuntime.Uninitialize();
				RealKinectRuntime = null;
			}
		}

		#endregion
	}
}
