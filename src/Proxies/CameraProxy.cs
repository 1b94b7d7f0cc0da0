/*
 * Forwards camera tilt and depth-to-color pixel mapping to the real Runtime's camera whenever one
 * exists, and otherwise returns fixed values.
 */
using System;

namespace MocKinect.Proxies
{
    public class CameraProxy : BaseProxy
    {
        public CameraProxy(KinectRuntimeProxy mocKinectRuntime)
            : base(mocKinectRuntime)
        {
        }


        /// <summary>
        /// Without a real Runtime, reads return 0 and writes are dropped without error.
        /// </summary>
        public Int32 ElevationAngle
        { 
            get
            {
                if (mocKinectRuntime.RealKinectRuntime != null)
                    return mocKinectRuntime.RealKinectRuntime.NuiCamera.ElevationAngle;
                else
                    return 0;
            }
            set
            {
                if (mocKinectRuntime.RealKinectRuntime != null)
                    mocKinectRuntime.RealKinectRuntime.NuiCamera.ElevationAngle = value;
                
            }
        }

        public void GetColorPixelCoordinatesFromDepthPixel(Microsoft.Research.Kinect.Nui.ImageResolution colorResolution, Microsoft.Research.Kinect.Nui.ImageViewArea viewArea, Int32 depthX, Int32 depthY, Int16 depthValue, out Int32 colorX, out Int32 colorY)
        {
            // Both out parameters need a value before the conditional call, so with no real
            // Runtime the mapping is the identity: depth pixel (40, 30) gives color pixel (40,
            // 30).
            colorX = depthX;     
            colorY = depthY;     

            if (mocKinectRuntime.RealKinectRuntime != null)
                mocKinectRuntime.RealKinectRuntime.NuiCamera.GetColorPixelCoordinatesFromDepthPixel(colorResolution, viewArea, depthX, depthY, depthValue, out colorX, out colorY);
        }
    }
}
