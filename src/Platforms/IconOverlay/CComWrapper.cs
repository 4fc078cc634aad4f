using System;
using IconOverlayComm;

namespace Platforms.IconOverlay
{
    /// <summary>
    /// This class wrapper class for ICOMIconOverlay.dll functions.
    /// refer to source code of the ICOMIconOverlay.dll in (Souurce\USourceForge\COM_Library\cs_test project\)
    /// for details about its functions, parameters, input, output, and behavior.
    /// </summary>
    public class CComWrapper : ICOMWrapper
    {
        #region COMServerObject
        #region Ctor, Dtor, and Dispose
        /// <summary>
        /// The dump file path is not used by this do-nothing overlay for non-Windows systems.
        /// </summary>
        internal CComWrapper(String sDumpFilePath)
        {
            Console.WriteLine("MAC_LINUX :  CCOMWrapper=>CONSTRUCTOR");
        }

        /// <summary>
        /// Removes the file/email information to the map info list.
        /// </summary>
        /// <param name="theString">a file path or a token.</param>
        /// <returns>False if the file/email information isn't existing in the overlay. True if done.</returns>
        public Boolean RemoveFileInfo(String theString)
        {
            // Always reports success, since nothing is tracked here.
            return true;
        }

        /// <summary>
        /// Updates the file/Email status for the overlay. If the file/Email path is existing, updates with the new status.
        /// If it isn't existing it adds a new info with the new status.
        /// </summary>
        /// <param name="theString">a file path or a token.</param>
        /// <param name="nState">the requested state to update, it is one of the predefined states only, else no updates will be done.</param>
        /// <returns>False if there is not enough memory, true if updated</returns>
        public Boolean UpdateFileStatus(String theString, int nState)
        {
            // Always reports success whatever the state value, and nothing is stored.
            return true;
        }

        /// <summary>
        /// Gets a specified file/email status.
        /// </summary>
        /// <param name="theString">a file path or a token.</param>
        /// <returns>One of the predefined status. if the file or email is not existing. STATE_UNTRACKED will be returned.</returns>
        public int GetFileStatus(String theString)
        {
            // Always returns -1, whatever the path, since no status is ever stored.
            return -1;
        }
        #endregion
        #endregion

        #region Overriden Methods in Abstract Class

        public void Stop()
        {
            // Only logs; there is no engine to stop on this platform.
            Platform.ologger.LogToFile("NIX : CCOMWrapper => Stopping Overlay Engine.");
        }

        public void Restart()
        {
            //Nothing to do here.
        }

        public void Reset()
        {
            //Nothing to do here.
        }

        public void SaveOverlayToDisk()
        {
            //Nothing to do here.
        }

        #endregion
    }
}
