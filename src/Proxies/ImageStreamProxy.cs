/*
 * Stands in for the device's depth or video image stream. Outside Replay, Open and GetNextFrame go
 * to the real Runtime's matching stream, and in Record mode each frame pulled is also passed to
 * RecordFrame. In Replay, GetNextFrame reads recorded frames, and Play starts a background loop
 * that raises the stream's frame event paced by the recorded time stamps. That loop and
 * InitPlaybackFile share a lock and a cancellation token source, so a mode change stops playback
 * before the file is switched. The serialisable classes copy device frames to and from plain
 * fields, and ReplaySerializationBinder accepts only a fixed list of types by name.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Research.Kinect.Nui;

namespace MocKinect.Proxies
{
	public class ImageStreamProxy : RecordingProxy<SerialisableImageFrame>
	{
		#region proxy

		/// <summary>
		/// StreamType chooses which real stream realImageStream returns and which event Play
		/// raises; Open may change it later.
		/// </summary>
		public ImageStreamProxy(KinectRuntimeProxy mocKinectRuntime, ImageStreamType streamType)
			: base(mocKinectRuntime)
		{
			StreamType = streamType; 
		}

		/// <summary>
		/// Only the four listed resolutions change the size; any other value leaves Width and
		/// Height as they were, which is 0 on a new proxy.
		/// </summary>
		private void SetImageStreamSizeFromResolution(ImageResolution resolution)
		{
			switch (resolution)
			{
				case ImageResolution.Resolution80x60:
					Width = 80; Height = 60;
					break;
				case ImageResolution.Resolution320x240:
					Width = 320; Height = 240;
					break;
				case ImageResolution.Resolution640x480:
					Width = 640; Height = 480;
					break;
				case ImageResolution.Resolution1280x1024:
					Width = 1280; Height = 1024;
					break;
				default:
					break;
			}
		}

        /// <summary>
        /// Resolved on every access, so it follows RealKinectRuntime as SetMode creates it and
        /// Uninitialize clears it; null with no Runtime or with a StreamType other than Depth or
        /// Video.
        /// </summary>
        private ImageStream realImageStream
        {
            get 
            {
                if (mocKinectRuntime.RealKinectRuntime == null) return null;
                switch (StreamType)
                {
                    case ImageStreamType.Depth:
                        return mocKinectRuntime.RealKinectRuntime.DepthStream;
                    case ImageStreamType.Video:
                        return mocKinectRuntime.RealKinectRuntime.VideoStream;
                    default:
                        return null;
                }
            }
        }

		public ImageStreamType StreamType { get; private set; }

		int width;
		public int Width { get { return width; } private set { width = value; } }

		int height;
		public int Height { get { return height; } private set { height = value; } }

		public void Open(ImageStreamType streamType, int poolSize, ImageResolution resolution, ImageType image)
		{
			StreamType = streamType;
			SetImageStreamSizeFromResolution(resolution);
            // The device handler is added only when the application already subscribes to this
            // stream's event, so handlers added after Open are not wired to the device here.
            if (mocKinectRuntime.MockMode != MocKinectMode.Replay) {
                switch (streamType)
                {
                    case ImageStreamType.Depth:
                        if (mocKinectRuntime.HasDepthInvokations())
                            mocKinectRuntime.RealKinectRuntime.DepthFrameReady += mocKinectRuntime.kinectRuntime_DepthFrameReady; // Register
                        break;
                    case ImageStreamType.Video:
                        if (mocKinectRuntime.HasVideoInvokations())
                            mocKinectRuntime.RealKinectRuntime.VideoFrameReady += mocKinectRuntime.kinectRuntime_VideoFrameReady; // Register
                        break;
                }
                // With no real stream, Open only records the type and size.
                if (realImageStream != null)
                    realImageStream.Open(streamType, poolSize, resolution, image); 
            }
         }

        /// <summary>
        /// In Replay the recording answers; otherwise the device does, and the method returns null
        /// when no real stream exists.
        /// </summary>
        public ImageFrame GetNextFrame(int MillisecondsWait)
        {
            ImageFrame realImageFrame = null;

            if (mocKinectRuntime.MockMode == MocKinectMode.Replay)
                return ReadNextFrame(MillisecondsWait);

            if (realImageStream != null)
            {
                realImageFrame = realImageStream.GetNextFrame(MillisecondsWait);

                // A null frame, such as one from a timed-out wait, is not recorded.
                if (mocKinectRuntime.MockMode == MocKinectMode.Record && realImageFrame != null)
                    Record(realImageFrame);

                return realImageFrame; // Real
            }

            return null;
        }
		#endregion

		#region replay
        internal override void InitPlaybackFile(MocKinectMode mockMode)
        {
            // Stops a playback before its file is closed; a frame it is reading is read first.
            lock (playbackLock)
                cancellationTokenSource.Cancel();
            // The fresh source gives later Play calls a live token, while loops started earlier
            // keep their cancelled one and stop.
            cancellationTokenSource = new CancellationTokenSource();

            base.InitPlaybackFile(mockMode);
        }

        /// <summary>
        /// Returns the enum name, "Depth" or "Video", so the two image streams get different record
        /// names.
        /// </summary>
        protected override String RecordName
        {
            get { return StreamType.ToString(); }
        }

        /// <summary>
        /// Replaced on each InitPlaybackFile; each Play captures the token that is current at its
        /// call.
        /// </summary>
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Guards reading a frame, raising a frame and cancelling, so once InitPlaybackFile has
        /// cancelled, no loop reads or raises another frame.
        /// </summary>
        readonly Object playbackLock = new Object();

		public void Record(ImageFrame frame)
		{
            // The explicit conversion copies the frame number, image, time stamp and type but
            // leaves Resolution at its default.
            RecordFrame((SerialisableImageFrame)frame);
		}

		internal ImageFrame ReadNextFrame(int MillisecondsWait)
		{
            return (ImageFrame)ReadNextRecordedFrame(MillisecondsWait);
		}

        /// <summary>
        /// Written by every Play call and read by each running loop on every frame, so the latest
        /// caller's context is used by all loops.
        /// </summary>
        SynchronizationContext context;

        /// <summary>
        /// In Replay mode, raises this stream's frame event for each recorded frame, in the
        /// background and paced by the recorded time stamps, until the file is closed on a mode
        /// change. The events are posted to the caller's SynchronizationContext when it has one.
        /// </summary>
        public void Play()
        {
            // Captured before the mode check, so even a Play call outside Replay replaces the
            // context.
            context = SynchronizationContext.Current;

            // Outside Replay mode no recording is open, so there is nothing to play.
            if (mocKinectRuntime.MockMode != MocKinectMode.Replay)
                return;

            // Taking the token now ties this loop to the current mode; a later mode change cancels
            // it.
            CancellationToken token = cancellationTokenSource.Token;
            // Any StreamType other than Depth uses the video handler.
            EventHandler<ImageFrameReadyEventArgs> frameReady = mocKinectRuntime.kinectRuntime_VideoFrameReady;
            if (StreamType == ImageStreamType.Depth)
                frameReady = mocKinectRuntime.kinectRuntime_DepthFrameReady;
            // Returns at once; every Play call in Replay starts one more loop.
            Task.Run(() => PlayFrames(token, frameReady));
        }

        private void PlayFrames(CancellationToken token, EventHandler<ImageFrameReadyEventArgs> frameReady)
        {
            // Starting from Int64.MaxValue makes the first wait negative and so 0: with stamps
            // 1000 then 1033, the first frame goes at once and the second after 33 ms.
            Int64 previousTimestamp = Int64.MaxValue;
            while (true)
            {
                ImageFrame frame;
                lock (playbackLock)
                {
                    if (token.IsCancellationRequested)
                        return;
                    // Reading inside the lock keeps InitPlaybackFile from closing the file
                    // mid-read; with 0 the read does not wait.
                    frame = ReadNextFrame(0);
                }

                // Waits as long as the recording did since the previous frame; the first frame,
                // and the first again after the last, go at once.
                if (token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(Math.Max(0, frame.Timestamp - previousTimestamp))))
                    return;
                // Reached only when the wait timed out; a cancel during the wait sets the handle,
                // and the loop returns without raising the frame.
                previousTimestamp = frame.Timestamp;

                // Cancellation is checked again inside the callback because a posted callback may
                // run after a mode change.
                SendOrPostCallback raise = state =>
                {
                    lock (playbackLock)
                        if (!token.IsCancellationRequested)
                            frameReady(mocKinectRuntime, new ImageFrameReadyEventArgs { ImageFrame = frame });
                };
                // A posted callback does not hold up the loop, while a direct call runs the
                // handlers on the pool thread first, so their time adds to the next delay.
                if (context != null)
                    context.Post(raise, null);
                else
                    raise(null);
            }
        }




		#endregion

	}

    /// <summary>
    /// A deserialization binder that resolves only the listed types. Any other type name, or a
    /// listed name from another assembly, throws SerializationException.
    /// </summary>
    internal sealed class ReplaySerializationBinder : SerializationBinder
    {
        private static readonly Type[] AllowedTypes =
        {
            typeof(SerialisableImageFrame[]),
            typeof(SerialisableImageFrame),
            typeof(SerialisablePlanarImage),
            typeof(ImageType),
            typeof(ImageResolution),
            typeof(SerialisableSkeletonFrame),
            typeof(SerialisableSkeletonData),
            typeof(SerialisableJoint),
            typeof(SkeletonTrackingState),
            typeof(JointID),
            typeof(byte[])
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            string simpleAssemblyName = new AssemblyName(assemblyName).Name;

            foreach (Type allowedType in AllowedTypes)
            {
                if (allowedType.FullName == typeName && allowedType.Assembly.GetName().Name == simpleAssemblyName)
                    return allowedType;
            }

            throw new SerializationException("Unexpected type in replay file: " + typeName);
        }
    }

    [Serializable]
    public class SerialisablePlanarImage
    {
        public Int32 Width;
        public Int32 Height;
        public Int32 BytesPerPixel;
        public byte[] Bits;

        /// <summary>
        /// Copies the size fields and assigns the same Bits array reference.
        /// </summary>
        public static explicit operator SerialisablePlanarImage(PlanarImage planarImage)
        {
            SerialisablePlanarImage serialisablePlanarImage = new SerialisablePlanarImage
                                                              {
                                                                  Width = planarImage.Width,
                                                                  Height = planarImage.Height,
                                                                  BytesPerPixel = planarImage.BytesPerPixel,
                                                                  Bits = planarImage.Bits
                                                              };
            return serialisablePlanarImage;
        }



        public static explicit operator PlanarImage(SerialisablePlanarImage serialisablePlanarImage)
        {
            PlanarImage planarImage = new PlanarImage
                                          {
                                              Width = serialisablePlanarImage.Width,
                                              Height = serialisablePlanarImage.Height,
                                              BytesPerPixel = serialisablePlanarImage.BytesPerPixel,
                                              Bits = serialisablePlanarImage.Bits
                                          };
            return planarImage;
        }
    }

    [Serializable]
    public class SerialisableImageFrame
    {
        public Int64 Timestamp;
        public Int32 FrameNumber;
        public ImageType Type;

        //If we don't store the Resolution we can put 
        //a different resolution in the Replay.
        public ImageResolution Resolution;
        
        public SerialisablePlanarImage Image;

        /// <summary>
        /// Image goes through the SerialisablePlanarImage conversion; Resolution is neither set
        /// here nor read back below.
        /// </summary>
        public static explicit operator SerialisableImageFrame(ImageFrame imageFrame)
        {
            SerialisableImageFrame serialisableImageFrame = new SerialisableImageFrame
                                                            {
                                                                FrameNumber = imageFrame.FrameNumber,
                                                                Image = (SerialisablePlanarImage)imageFrame.Image,
                                                                Timestamp = imageFrame.Timestamp,
                                                                Type = imageFrame.Type
                                                            };
            return serialisableImageFrame;
        }

        /// <summary>
        /// Image converts back through the PlanarImage operator.
        /// </summary>
        public static explicit operator ImageFrame(SerialisableImageFrame serialisableImageFrame)
        {
            ImageFrame imageFrame = new ImageFrame
                                    {
                                        FrameNumber = serialisableImageFrame.FrameNumber,
                                        Image = (PlanarImage)serialisableImageFrame.Image,
                                        Timestamp = serialisableImageFrame.Timestamp,
                                        Type = serialisableImageFrame.Type
                                    };
            return imageFrame;
        }

        
    }
}
