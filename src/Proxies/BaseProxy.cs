/*
 * Gives every proxy its owning KinectRuntimeProxy, through which it reads the current mode and
 * reaches the real Runtime.
 */
using Microsoft.Research.Kinect.Nui;

namespace MocKinect.Proxies
{
    public class BaseProxy
    {
        protected KinectRuntimeProxy mocKinectRuntime { get; set; }

        public BaseProxy(KinectRuntimeProxy mocKinectRuntime)
        {
            this.mocKinectRuntime = mocKinectRuntime;
        }
    }
}
