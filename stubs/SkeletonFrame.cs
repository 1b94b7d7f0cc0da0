// Stand-in for the Kinect SDK's runtime and sensor, which can't be had here: the skeleton frames
// of a plain simulated sensor, with only the members that MocKinect calls.
using System;

namespace Microsoft.Research.Kinect.Nui
{
    public class SkeletonFrame
    {
    }

    public class SkeletonFrameReadyEventArgs : EventArgs
    {
        public SkeletonFrame SkeletonFrame { get; set; }
    }
}
