// Stand-in for the native overlay store CCommunicator (Windows C++), which is not served here.
namespace IconOverlayComm
{
    public struct CCommunicator
    {
        public void ClearOverlay()
        {
        }

        public void SaveOverlayToFile()
        {
        }
    }
}
