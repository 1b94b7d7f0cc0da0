using System;
using Microsoft.Research.Kinect.Nui;
using MocKinect;

// Records 30 depth frames from the sensor into record.Depth in the current directory, then
// replays 45: after the 30th the replay starts again at the first frame.
var kinect = new KinectRuntimeProxy(MocKinectMode.Record);
kinect.Initialize(RuntimeOptions.UseDepth);
kinect.DepthStream.Open(ImageStreamType.Depth, 2, ImageResolution.Resolution320x240, ImageType.Depth);

for (Int32 i = 0; i < 30; i++)
    Print("recorded", kinect.DepthStream.GetNextFrame(100));

kinect.SetMode(MocKinectMode.Replay);
for (Int32 i = 0; i < 45; i++)
    Print("replayed", kinect.DepthStream.GetNextFrame(100));

kinect.Uninitialize();

static void Print(String what, ImageFrame frame)
{
    Console.WriteLine($"{what} frame {frame.FrameNumber}: {BitConverter.ToString(frame.Image.Bits, 0, 4)}");
}
