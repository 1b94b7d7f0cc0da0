/*
 * Declares an internal class that holds no state and has only an empty parameterless constructor.
 */
namespace MocKinect
{
    class MocKinectCore
    {
        public MocKinectCore() { }

    }
}
