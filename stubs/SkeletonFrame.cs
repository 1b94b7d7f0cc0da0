// Stand-in for the Kinect SDK's runtime and sensor, which can't be had here: the skeleton frames
// of a plain simulated sensor, with only the members that MocKinect calls.
using System;
using System.Collections;
using System.Threading;

namespace Microsoft.Research.Kinect.Nui
{
    /// <summary>
    /// Only four joints, where the SDK's JointID has twenty.
    /// </summary>
    public enum JointID
    {
        HipCenter,
        Spine,
        ShoulderCenter,
        Head
    }

    public enum SkeletonTrackingState
    {
        NotTracked,
        Tracked
    }

    public struct Vector
    {
        public Single X;
        public Single Y;
        public Single Z;
    }

    public struct Joint
    {
        public JointID ID { get; set; }
        public Vector Position { get; set; }
    }

    public class JointsCollection : IEnumerable
    {
        private readonly Joint[] joints = new Joint[Enum.GetValues<JointID>().Length];

        public Joint this[JointID id]
        {
            get { return joints[(Int32)id]; }
            set { joints[(Int32)id] = value; }
        }

        public IEnumerator GetEnumerator()
        {
            return joints.GetEnumerator();
        }
    }

    public class SkeletonData
    {
        public SkeletonTrackingState TrackingState { get; set; }
        public JointsCollection Joints { get; } = new JointsCollection();
    }

    public class SkeletonFrame
    {
        public Int32 FrameNumber { get; set; }
        public Int64 TimeStamp { get; set; }
        public SkeletonData[] Skeletons { get; set; }
    }

    public class SkeletonFrameReadyEventArgs : EventArgs
    {
        public SkeletonFrame SkeletonFrame { get; set; }
    }

    /// <summary>
    /// Computes each frame from its number: a tracked skeleton whose joints move, and one that is
    /// not tracked.
    /// </summary>
    public class SkeletonEngine
    {
        private readonly Runtime runtime;
        private Int32 frameNumber;

        internal SkeletonEngine(Runtime runtime)
        {
            this.runtime = runtime;
        }

        /// <summary>
        /// millisecondsWait is ignored in this stub, which computes the frame at once, unlike the
        /// SDK, which waits up to that time for the next frame.
        /// </summary>
        public SkeletonFrame GetNextFrame(Int32 millisecondsWait)
        {
            if ((runtime.Options & RuntimeOptions.UseSkeletalTracking) == 0)
                throw new InvalidOperationException("The Runtime was not initialized with UseSkeletalTracking.");
            return ComputeFrame();
        }

        internal SkeletonFrame ComputeFrame()
        {
            Int32 number = Interlocked.Increment(ref frameNumber);
            SkeletonData tracked = new SkeletonData { TrackingState = SkeletonTrackingState.Tracked };
            foreach (JointID id in Enum.GetValues<JointID>())
                tracked.Joints[id] = new Joint { ID = id, Position = new Vector { X = number * 0.01f, Y = (Int32)id * 0.25f, Z = 2 } };
            return new SkeletonFrame { FrameNumber = number, TimeStamp = runtime.Milliseconds, Skeletons = new[] { tracked, new SkeletonData() } };
        }
    }
}
