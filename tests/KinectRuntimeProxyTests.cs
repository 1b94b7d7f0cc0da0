using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Research.Kinect.Nui;
using Xunit;

// The record files go to the current directory, which each test sets to its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MocKinect.Tests
{
    /// <summary>
    /// Drives KinectRuntimeProxy as an app does, with the sensor stand-in, each test in a fresh
    /// temporary directory.
    /// </summary>
    public class KinectRuntimeProxyTests : IDisposable
    {
        private readonly String previousDirectory = Environment.CurrentDirectory;

        public KinectRuntimeProxyTests()
        {
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        }

        public void Dispose()
        {
            String directory = Environment.CurrentDirectory;
            // Leaves the temporary directory before deleting it together with every record file in
            // it.
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(directory, true);
        }

        private static List<ImageFrame> TakeDepthFrames(KinectRuntimeProxy proxy, Int32 count)
        {
            // The stub's Open throws unless the runtime was initialized with a depth option, so
            // Initialize must come first.
            proxy.Initialize(RuntimeOptions.UseDepth);
            proxy.DepthStream.Open(ImageStreamType.Depth, 2, ImageResolution.Resolution320x240, ImageType.Depth);
            var frames = new List<ImageFrame>();
            for (Int32 i = 0; i < count; i++)
                frames.Add(proxy.DepthStream.GetNextFrame(0));
            return frames;
        }

        [Fact]
        public void None_PassesTheSensorFramesThrough()
        {
            var proxy = new KinectRuntimeProxy(MocKinectMode.None);
            List<ImageFrame> frames = TakeDepthFrames(proxy, 2);

            Assert.Equal((320, 240), (proxy.DepthStream.Width, proxy.DepthStream.Height));
            // 320 x 240 pixels at 2 bytes each gives 153,600 bytes per frame.
            Assert.Equal(320 * 240 * 2, frames[0].Image.Bits.Length);
            Assert.True(frames[1].FrameNumber > frames[0].FrameNumber);
            Assert.False(File.Exists("record.Depth"));

            proxy.Uninitialize();
            // Once uninitialized, the proxy drops its runtime, and its depth stream yields null
            // instead of throwing.
            Assert.Null(proxy.RealKinectRuntime);
            Assert.Null(proxy.DepthStream.GetNextFrame(0));
        }

        [Fact]
        public void Replay_GivesTheRecordedFramesInOrder_ThenTheFirstAgain()
        {
            var recorder = new KinectRuntimeProxy(MocKinectMode.Record);
            List<ImageFrame> recorded = TakeDepthFrames(recorder, 30);
            recorder.Uninitialize();
            recorder.SetMode(MocKinectMode.None);

            var player = new KinectRuntimeProxy(MocKinectMode.Replay);
            // Makes 31 reads of a 30-frame, two-batch recording. Because of i % 30, the last read
            // expects the first recorded frame again, after the wrap at the end of the file.
            for (Int32 i = 0; i <= 30; i++)
            {
                ImageFrame frame = player.DepthStream.GetNextFrame(0);
                Assert.Equal(recorded[i % 30].FrameNumber, frame.FrameNumber);
                Assert.Equal(recorded[i % 30].Image.Bits, frame.Image.Bits);
            }
        }

        [Fact]
        public void SetMode_InitializesTheNewRuntimeWithTheLastOptions_AndIgnoresARepeatedMode()
        {
            var proxy = new KinectRuntimeProxy(MocKinectMode.None);
            proxy.Initialize(RuntimeOptions.UseDepth);
            proxy.Uninitialize();

            proxy.SetMode(MocKinectMode.Record);
            // The stub's Open would throw here unless SetMode had initialized the new runtime with
            // UseDepth from the earlier Initialize.
            proxy.DepthStream.Open(ImageStreamType.Depth, 2, ImageResolution.Resolution320x240, ImageType.Depth);
            for (Int32 i = 0; i < 15; i++)
                proxy.DepthStream.GetNextFrame(0);
            // A repeated Record has to leave the file alone, because creating it again would
            // truncate it.
            proxy.SetMode(MocKinectMode.Record);

            // 15 frames fill one batch, so the file holds at least 15 x 153,600 = 2,304,000 bytes
            // of pixels, plus the formatter's headers.
            Assert.True(new FileInfo("record.Depth").Length > 320 * 240 * 2 * 15);
        }

        [Fact]
        public async Task FrameEvents_ReachAnAppThatSubscribedBeforeOpen()
        {
            var proxy = new KinectRuntimeProxy(MocKinectMode.None);
            var received = new TaskCompletionSource<(Object Sender, ImageFrameReadyEventArgs Args)>();
            // Subscribes before Initialize and Open, so the proxy has to carry the handler over to
            // the runtime it creates later.
            proxy.DepthFrameReady += (sender, e) => received.TrySetResult((sender, e));

            proxy.Initialize(RuntimeOptions.UseDepth);
            proxy.DepthStream.Open(ImageStreamType.Depth, 2, ImageResolution.Resolution320x240, ImageType.Depth);

            var (sender, args) = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // The sender is the runtime object, not the proxy.
            Assert.Same(proxy.RealKinectRuntime, sender);
            Assert.Equal(320, args.ImageFrame.Image.Width);
            proxy.Uninitialize();
        }

        /// <summary>
        /// Runs each posted callback at once, on the poster's thread, and counts them.
        /// </summary>
        private sealed class CountingContext : SynchronizationContext
        {
            public Int32 Posts;

            public override void Post(SendOrPostCallback callback, Object state)
            {
                Interlocked.Increment(ref Posts);
                callback(state);
            }
        }

        [Fact]
        public void Play_RaisesTheRecordedFramesThroughTheCapturedContext_UntilTheModeChanges()
        {
            var proxy = new KinectRuntimeProxy(MocKinectMode.Record);
            List<ImageFrame> recorded = TakeDepthFrames(proxy, 30);
            proxy.SetMode(MocKinectMode.Replay);
            var played = new List<Int32>();
            var thirtyPlayed = new ManualResetEventSlim();
            proxy.DepthFrameReady += (sender, e) =>
            {
                lock (played)
                {
                    played.Add(e.ImageFrame.FrameNumber);
                    if (played.Count == 30)
                        thirtyPlayed.Set();
                }
            };

            SynchronizationContext previousContext = SynchronizationContext.Current;
            var context = new CountingContext();
            SynchronizationContext.SetSynchronizationContext(context);
            // The context is current only while Play runs. Posts >= 30 therefore shows that Play
            // captured it and keeps raising frames through it after it is no longer current.
            proxy.DepthStream.Play();
            SynchronizationContext.SetSynchronizationContext(previousContext);

            Assert.True(thirtyPlayed.Wait(5000));
            // After leaving Replay no further frame may arrive, so the count taken here must still
            // hold 200 ms later.
            proxy.SetMode(MocKinectMode.None);
            Int32 playedBeforeNone;
            lock (played)
                playedBeforeNone = played.Count;
            Thread.Sleep(200);

            // The first 30 played frames are the recorded ones in order; any later ones belong to
            // a further loop.
            Assert.Equal(recorded.ConvertAll(frame => frame.FrameNumber), played.GetRange(0, 30));
            Assert.Equal(playedBeforeNone, played.Count);
            Assert.True(context.Posts >= 30);
        }

        [Fact]
        public async Task SkeletonFrames_ReachAnAppThatSubscribedBeforeInitialize()
        {
            var proxy = new KinectRuntimeProxy(MocKinectMode.None);
            var received = new List<(Object Sender, SkeletonFrame Frame)>();
            var threeReceived = new TaskCompletionSource();
            proxy.SkeletonFrameReady += (sender, e) =>
            {
                lock (received)
                {
                    received.Add((sender, e.SkeletonFrame));
                    if (received.Count == 3)
                        threeReceived.SetResult();
                }
            };

            proxy.Initialize(RuntimeOptions.UseSkeletalTracking);
            // A second Initialize must not leave the handler subscribed twice or on an old
            // runtime. Every sender must be the runtime kept after it, and distinct frame numbers
            // show that no frame arrived twice.
            proxy.Initialize(RuntimeOptions.UseSkeletalTracking);
            Runtime runtime = proxy.RealKinectRuntime;

            await threeReceived.Task.WaitAsync(TimeSpan.FromSeconds(5));
            proxy.Uninitialize();
            lock (received)
            {
                Assert.All(received, frame => Assert.Same(runtime, frame.Sender));
                Assert.Equal(received.Count, received.Select(frame => frame.Frame.FrameNumber).Distinct().Count());
            }
        }

        [Fact]
        public void SkeletonFrames_AreRecordedAndReplayedInOrder()
        {
            var proxy = new KinectRuntimeProxy(MocKinectMode.Record);
            proxy.Initialize(RuntimeOptions.UseSkeletalTracking);
            var recorded = new List<SkeletonFrame>();
            for (Int32 i = 0; i < 15; i++)
                recorded.Add(proxy.SkeletonEngine.GetNextFrame(0));
            proxy.Uninitialize();
            proxy.SetMode(MocKinectMode.Replay);

            // 15 frames make one batch, so the 16th read wraps back to the first recorded frame.
            for (Int32 i = 0; i <= 15; i++)
            {
                SkeletonFrame expected = recorded[i % 15], frame = proxy.SkeletonEngine.GetNextFrame(0);
                Assert.Equal((expected.FrameNumber, expected.TimeStamp), (frame.FrameNumber, frame.TimeStamp));
                Assert.Equal(expected.Skeletons.Select(skeleton => skeleton.TrackingState), frame.Skeletons.Select(skeleton => skeleton.TrackingState));
                // Only the first skeleton's joints are compared, which is the tracked one.
                Assert.Equal(expected.Skeletons[0].Joints.Cast<Joint>().Select(joint => (joint.ID, joint.Position)),
                    frame.Skeletons[0].Joints.Cast<Joint>().Select(joint => (joint.ID, joint.Position)));
            }
        }

        [Fact]
        public void Camera_AsksTheSensor_OrWithoutOneGivesZeroAndTheIdentity()
        {
            var proxy = new KinectRuntimeProxy(MocKinectMode.Record);
            proxy.Initialize(RuntimeOptions.UseDepth);
            Int32 colorX, colorY;
            proxy.NuiCamera.ElevationAngle = 10;
            proxy.NuiCamera.GetColorPixelCoordinatesFromDepthPixel(ImageResolution.Resolution640x480, new ImageViewArea(), 10, 20, 0, out colorX, out colorY);
            Assert.Equal((10, 20, 40), (proxy.NuiCamera.ElevationAngle, colorX, colorY));

            proxy.Uninitialize();
            proxy.SetMode(MocKinectMode.Replay);
            proxy.NuiCamera.ElevationAngle = 10;
            proxy.NuiCamera.GetColorPixelCoordinatesFromDepthPixel(ImageResolution.Resolution640x480, new ImageViewArea(), 10, 20, 0, out colorX, out colorY);
            // In Replay there is no sensor, so the angle reads 0 and the depth pixel comes back
            // unchanged.
            Assert.Equal((0, 10, 20), (proxy.NuiCamera.ElevationAngle, colorX, colorY));
        }

        [Fact]
        public void Replay_ReadsOnlyARecordingOfTheAllowedTypes()
        {
            // With no record files yet, Replay's FileMode.Open fails in the constructor.
            Assert.Throws<FileNotFoundException>(() => new KinectRuntimeProxy(MocKinectMode.Replay));

            // Empty files are enough to construct the proxy, since nothing is read until a frame
            // is asked for.
            File.WriteAllBytes("record.Video", new Byte[0]);
            File.WriteAllBytes("record.Skeleton", new Byte[0]);
            using (FileStream file = File.Create("record.Depth"))
            {
#pragma warning disable SYSLIB0011
                new BinaryFormatter().Serialize(file, new List<Int32> { 1 });
#pragma warning restore SYSLIB0011
            }
            var proxy = new KinectRuntimeProxy(MocKinectMode.Replay);
            // The refusal comes on the first read, when the first batch is deserialized.
            Assert.Throws<SerializationException>(() => proxy.DepthStream.GetNextFrame(0));
        }
    }
}
