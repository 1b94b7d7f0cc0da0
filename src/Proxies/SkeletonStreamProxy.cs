/*
 * Stands in for the device's skeleton engine. In Replay, GetNextFrame converts recorded frames
 * back to SkeletonFrame. Otherwise it pulls from the real Runtime's skeleton engine, and in Record
 * mode each non-null frame also goes to RecordFrame. The serialisable classes nest frame,
 * skeletons and joints, and each explicit operator converts one level by calling the one below it,
 * in both directions.
 */
using System;
using System.Linq;
using Microsoft.Research.Kinect.Nui;

namespace MocKinect.Proxies
{
    public class SkeletonStreamProxy : RecordingProxy<SerialisableSkeletonFrame>
    {
        public SkeletonStreamProxy(KinectRuntimeProxy mocKinectRuntime)
            : base(mocKinectRuntime)
        {
        }

        /// <summary>
        /// A fixed name, kept apart from the image streams' "Depth" and "Video".
        /// </summary>
        protected override String RecordName
        {
            get { return "Skeleton"; }
        }

        /// <summary>
        /// Returns null when no real Runtime exists outside Replay mode.
        /// </summary>
        public SkeletonFrame GetNextFrame(int MillisecondsWait)
        {
            SkeletonFrame realSkeletonFrame = null;

            if (mocKinectRuntime.MockMode == MocKinectMode.Replay)
                return (SkeletonFrame)ReadNextRecordedFrame(MillisecondsWait);

            // Outside Replay this needs a real Runtime; RealKinectRuntime is checked but not
            // created here.
            if (mocKinectRuntime.RealKinectRuntime != null)
            {
                realSkeletonFrame = mocKinectRuntime.RealKinectRuntime.SkeletonEngine.GetNextFrame(MillisecondsWait);

                // A null frame, such as one from a timed-out wait, is not recorded.
                if (mocKinectRuntime.MockMode == MocKinectMode.Record && realSkeletonFrame != null)
                    Record(realSkeletonFrame);
            }

            return realSkeletonFrame;
        }

        public void Record(SkeletonFrame frame)
        {
            RecordFrame((SerialisableSkeletonFrame)frame);
        }
    }

    [Serializable]
    public class SerialisableJoint
    {
        public JointID ID;
        public Single X;
        public Single Y;
        public Single Z;

        /// <summary>
        /// Only the ID and the X, Y, Z of the position are kept; other Joint values come back as
        /// defaults.
        /// </summary>
        public static explicit operator SerialisableJoint(Joint joint)
        {
            return new SerialisableJoint { ID = joint.ID, X = joint.Position.X, Y = joint.Position.Y, Z = joint.Position.Z };
        }

        public static explicit operator Joint(SerialisableJoint serialisableJoint)
        {
            return new Joint
                   {
                       ID = serialisableJoint.ID,
                       Position = new Vector { X = serialisableJoint.X, Y = serialisableJoint.Y, Z = serialisableJoint.Z }
                   };
        }
    }

    /// <summary>
    /// Holds a skeleton's tracking state and joint positions.
    /// </summary>
    [Serializable]
    public class SerialisableSkeletonData
    {
        public SkeletonTrackingState TrackingState;
        public SerialisableJoint[] Joints;

        public static explicit operator SerialisableSkeletonData(SkeletonData skeletonData)
        {
            return new SerialisableSkeletonData
                   {
                       TrackingState = skeletonData.TrackingState,
                       Joints = skeletonData.Joints.Cast<Joint>().Select(joint => (SerialisableJoint)joint).ToArray()
                   };
        }

        public static explicit operator SkeletonData(SerialisableSkeletonData serialisableSkeletonData)
        {
            // Only TrackingState and the joints are restored; other SkeletonData values stay as
            // the new object sets them.
            SkeletonData skeletonData = new SkeletonData { TrackingState = serialisableSkeletonData.TrackingState };
            foreach (SerialisableJoint joint in serialisableSkeletonData.Joints)
                skeletonData.Joints[joint.ID] = (Joint)joint;
            return skeletonData;
        }
    }

    [Serializable]
    public class SerialisableSkeletonFrame
    {
        public Int32 FrameNumber;
        public Int64 TimeStamp;
        public SerialisableSkeletonData[] Skeletons;

        public static explicit operator SerialisableSkeletonFrame(SkeletonFrame skeletonFrame)
        {
            return new SerialisableSkeletonFrame
                   {
                       FrameNumber = skeletonFrame.FrameNumber,
                       TimeStamp = skeletonFrame.TimeStamp,
                       Skeletons = skeletonFrame.Skeletons.Select(skeleton => (SerialisableSkeletonData)skeleton).ToArray()
                   };
        }

        public static explicit operator SkeletonFrame(SerialisableSkeletonFrame serialisableSkeletonFrame)
        {
            return new SkeletonFrame
                   {
                       FrameNumber = serialisableSkeletonFrame.FrameNumber,
                       TimeStamp = serialisableSkeletonFrame.TimeStamp,
                       Skeletons = serialisableSkeletonFrame.Skeletons.Select(skeleton => (SkeletonData)skeleton).ToArray()
                   };
        }
    }
}
