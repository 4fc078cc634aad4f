/*
 * Batches paths and, on a repeating timer, refreshes their overlay state and tells the Windows
 * shell they changed. vAddItem queues a path in a dictionary keyed by a hash of the path, so
 * repeated adds before the next tick collapse into one entry, and vRemoveItem withdraws it. Each
 * tick snapshots and clears the queue, then marks every path and its ancestors as in-cloud through
 * the shared overlay handler. On Windows NT 6 or later it also sends SHChangeNotify for the path.
 * The timer disables itself while a tick runs and re-arms only if vStopShellNotifyHandler has not
 * been called.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Timers;
using System.IO;
using System.Threading;
using Dalvonia.CommonTypes;
using Platforms;

namespace Dalvonia
{
    public class ShellNotifyHandler
    {
        /// <summary>
        /// Tick period in milliseconds, 30000 by default. It is copied to the timer only in
        /// vStartShellNotifyHandler, so a change takes effect at the next start.
        /// </summary>
        int nShellNotifyTimeInterval = 30000;
        public int ShellNotifyTimeInterval
        {
            set { nShellNotifyTimeInterval  =value;    }
            get { return nShellNotifyTimeInterval;     }
        }

        /// <summary>
        /// Set in the constructor: true only on Win32NT with a major version of 6 or above.
        /// </summary>
        bool bIsCallShellNotify = false;
        bool bIsIconOvelryEngineEnabled;
    
        public bool IsIconOvelryEngineEnabled
        {
            get { return bIsIconOvelryEngineEnabled; }
            set { bIsIconOvelryEngineEnabled = value; }
        }

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);


        System.Timers.Timer oShellNotifyTimer;
        /// <summary>
        /// Read and written under oTimerStateLock together with the timer re-enable, so a tick that
        /// finishes after a stop cannot restart the timer.
        /// </summary>
        bool bIsStopRequested = false;
        readonly object oTimerStateLock = new object();

        

        /// <summary>
        /// Maps the hash string of a path to the path itself, and also serves as the lock for every
        /// access to the queue.
        /// </summary>
        Dictionary<string, string> DicCurrentlyBackedUpFilesParents;

        public ShellNotifyHandler()
        {
            DicCurrentlyBackedUpFilesParents = new Dictionary<string, string>();
            OperatingSystem os = Environment.OSVersion;

            if (os.Platform == PlatformID.Win32NT && os.Version.Major >= 6)
                bIsCallShellNotify = true;
            else
                bIsCallShellNotify = false;


            oShellNotifyTimer = new System.Timers.Timer();
        }
        public void vStartShellNotifyHandler()
        {
            lock (oTimerStateLock)
                bIsStopRequested = false;
            oShellNotifyTimer.Interval = nShellNotifyTimeInterval;
            oShellNotifyTimer.Elapsed += new System.Timers.ElapsedEventHandler(oShellNotifyTimer_Elapsed);
            oShellNotifyTimer.Enabled = true;

        }



        // Wrapper function that adds item to queue..
        public void vAddItem(string sItemPath,bool bRemoveIcon = false)
        {
            try
            {
                lock (DicCurrentlyBackedUpFilesParents)
                {
                    // A path whose key is already queued is not added again, so the earlier entry
                    // stays.
                    string key = HashGenerator.sComputeHashForString(sItemPath).ToString();
                    if (!DicCurrentlyBackedUpFilesParents.ContainsKey(key))
                    {
                        DicCurrentlyBackedUpFilesParents.Add(key, sItemPath);

                    }
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ vAddItem Exception .... Ex Message " + ex.Message);
            }
        }

        // Wrapper function that removes item from queue..
        public void vRemoveItem(string sItemPath, bool bRemoveIcon = false)
        {

            try
            {
                lock (DicCurrentlyBackedUpFilesParents)
                {
                    string key = HashGenerator.sComputeHashForString(sItemPath).ToString();
                    if (DicCurrentlyBackedUpFilesParents.ContainsKey(key))
                    {
                        DicCurrentlyBackedUpFilesParents.Remove(key);
                        CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ vRemoveItem ::: " + sItemPath);


                    }


                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ vRemoveItem Exception .... Ex Message " + ex.Message);
            }
        }


        private void oShellNotifyTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Runs the tick under the invariant culture, which a CultureInfo with an empty name
            // denotes.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("");
            // Disabling the timer first keeps a slow tick from overlapping the next one, since
            // System.Timers.Timer raises Elapsed on pool threads.
            oShellNotifyTimer.Enabled = false;

            try
            {
                string[] arrFilesPath;
                // Copying and clearing under the lock lets new adds proceed while this snapshot is
                // processed outside the lock.
                lock (DicCurrentlyBackedUpFilesParents)
                {
                    arrFilesPath = new string[DicCurrentlyBackedUpFilesParents.Count];
                    DicCurrentlyBackedUpFilesParents.Values.CopyTo(arrFilesPath, 0);
                    DicCurrentlyBackedUpFilesParents.Clear();
                }

                foreach (string sItemPath in arrFilesPath)
                {   
                    #region ICONOVERLY EXTENSTION
                    List<string> lstAllParents = new List<string>();
                    // The item and each ancestor above the drive root are marked in-cloud.
                    lstAllParents = lstGetAllParentsonPath(sItemPath);
                    if (lstAllParents != null)
                    {
                        foreach (string sPath in lstAllParents)
                        {
                            if (CoreStaticMembers.oIconOverlayhandler != null)
                                CoreStaticMembers.oIconOverlayhandler.bSetIconStatus(sPath, IconOverLyStatus.OLS_FOLDER_INCLOUD);
                        }
                    }
                    #endregion

                    if (bIsCallShellNotify)
                    {
                        // Auto marshalling gives a Unicode string on Windows, matching
                        // SHCNF_PATHW, and the buffer is freed in finally even if the call throws.
                        // SHCNF_FLUSH makes SHChangeNotify return only after the notification has
                        // been delivered.
                        IntPtr pItemPath = Marshal.StringToHGlobalAuto(sItemPath);
                        try
                        {
                            SHChangeNotify(HChangeNotifyEventID.SHCNE_UPDATEITEM, HChangeNotifyFlags.SHCNF_PATHW | HChangeNotifyFlags.SHCNF_FLUSH, pItemPath, IntPtr.Zero);
                        }
                        finally
                        {
                            Marshal.FreeHGlobal(pItemPath);
                        }
                    }
                    // Done with Operation
                    lock (DicCurrentlyBackedUpFilesParents)
                    {
                        DicCurrentlyBackedUpFilesParents.Remove(HashGenerator.sComputeHashForString(sItemPath).ToString());
                    }
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ oShellNotifyTimer_Elapsed Exception .... Ex Message " + ex.Message);
            }
            finally
            {
                // Re-arms the timer unless a stop was requested; an exception during the tick
                // still reaches this block.
                lock (oTimerStateLock)
                {
                    if (!bIsStopRequested)
                        oShellNotifyTimer.Enabled = true;
                }
            }
        }

        public void vStopShellNotifyHandler()
        {
            lock (oTimerStateLock)
            {
                bIsStopRequested = true;
                if (oShellNotifyTimer != null)
                    oShellNotifyTimer.Stop();
            }
        }


        /// <summary>
        /// Returns the path itself followed by each parent, stopping before the root, so
        /// C:\a\b\f.txt gives C:\a\b\f.txt, C:\a\b and C:\a. A root path gives an empty list, and
        /// on an exception the entries collected so far are returned.
        /// </summary>
        List<string> lstGetAllParentsonPath(string sPath)
        {
            List<string> lstParents = new List<string>();
            try
            {
                bool bIsReachedLastParent = Path.GetPathRoot(sPath) == sPath;
                string sParent = sPath;
                while (!bIsReachedLastParent)
                {
                    lstParents.Add(sParent);
                    sParent = Directory.GetParent(sParent).FullName;
                    bIsReachedLastParent = Path.GetPathRoot(sParent) == sParent;
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile(" ShellNotifyHandler ------ lstGetAllParentsonPath Exceptiion ::: " + ex.Message);
            }
            return lstParents;
            
        }
    }

    /// <summary>
    /// Pairs a path with a flag. The only constructor is private, so instances can be created only
    /// from inside the class.
    /// </summary>
    public class ShellNotifyItem
    {
        public string sItemPath;
        bool bRemoveIcon;
        private ShellNotifyItem(string _sItemPath, bool _bRemoveIcon)
        {
            sItemPath = _sItemPath;
            bRemoveIcon = _bRemoveIcon;
        }
    }
}
