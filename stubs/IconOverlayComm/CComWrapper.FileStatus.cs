// Stand-in for the Windows half of IconOverlayComm.CComWrapper (the C++/CLI shell icon-overlay
// engine), which is not served here. It holds the constructor and the interface members that
// the partial piece in src/IconOverlayComm lacks; the engine keeps no state, so no file has an overlay status.
using System;
using System.Runtime.InteropServices;

namespace IconOverlayComm
{
    public partial class CComWrapper
    {
        public unsafe CComWrapper(string sDumpPath)
        {
            m_pCommunicator = (CCommunicator*)Marshal.AllocHGlobal(sizeof(CCommunicator));
            NativeCommunicator.StartCommunicator(0);
        }

        public virtual bool RemoveFileInfo(string theString)
        {
            return true;
        }

        public virtual bool UpdateFileStatus(string theString, int nState)
        {
            return true;
        }

        public virtual int GetFileStatus(string theString)
        {
            return -1;
        }
    }
}
