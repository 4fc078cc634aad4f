// Stand-in for the native overlay service NativeCommunicator (Windows C++), which is not served here.
namespace IconOverlayComm
{
    public static class NativeCommunicator
    {
        public static void StartCommunicator(int nMode)
        {
        }

        public static void StopCommunicator()
        {
        }

        public static void ResetOverlays()
        {
        }
    }
}
