/*
 * Lists the modes KinectRuntimeProxy.SetMode switches between: device only, record, or replay.
 */
using System;

namespace MocKinect
{
    [Flags]
    public enum MocKinectMode
    {
        None = 0,
        Record = 1,
        Replay = 2
    }
}
