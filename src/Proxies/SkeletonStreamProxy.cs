using Microsoft.Research.Kinect.Nui;

namespace MocKinect.Proxies
{
    public class SkeletonStreamProxy : BaseProxy
    {
        public SkeletonStreamProxy(KinectRuntimeProxy mocKinectRuntime)
            : base(mocKinectRuntime)
        {
        }

        internal SkeletonFrame GetNextFrame(int MillisecondsWait)
        {
            SkeletonFrame realSkeletonFrame = null;

            return realSkeletonFrame;
        }

        public void Record(SkeletonFrame frame)
        {
            
        }
    }
}
