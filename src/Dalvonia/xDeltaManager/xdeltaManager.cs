using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dalvonia.CommonTypes;
using Platforms;

namespace Dalvonia.xDeltaManager
{
    /// <summary>
    /// Block-level deltas over the xdelta3 tool: the base copy of a file kept in the xdelta temp
    /// folder, its delta in the xdelta blocks folder (both named after the hash of the file's
    /// path), merging a delta onto its base, and aborting the running tool.
    /// </summary>
    public class xdeltaManager
    {
        public enum ErrorCodes
        {
            ErrSuccess = 0,
            ErrFailedMerge,
            ErrAborted
        }

        private Process _xdeltaProc = null;

        public xdeltaManager()
        {
        }

        public static string GetBaseFilePath(string sFileLocation)
        {
            string sFileName = HashGenerator.sComputeHashForString(sFileLocation).ToString() + ".base";
            return Path.Combine(Settings.GetInstance()._DalvoniaPaths.xDeltaTempFolder, sFileName);
        }

        public static string GetDeltaFilePath(string sFileLocation)
        {
            string sFileName = HashGenerator.sComputeHashForString(sFileLocation).ToString() + ".zxd";
            return Path.Combine(Settings.GetInstance()._DalvoniaPaths.xDeltaBlocksTemp, sFileName);
        }

        /// <summary>
        /// Kills the running xdelta3, so the waiting call returns a failure.
        /// </summary>
        public void AbortXDeltaOPs()
        {
            Process oProc = _xdeltaProc;
            try
            {
                if (oProc != null && !oProc.HasExited)
                    oProc.Kill();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the delta of the file and, unless bRemoveDeltaOnly, its base copy too (the next
        /// backup of the file then starts from a whole copy).
        /// </summary>
        public void RemoveDeltaResidues(string sFileLocation, bool bRemoveDeltaOnly)
        {
            vDeleteFile(GetDeltaFilePath(sFileLocation));
            if (!bRemoveDeltaOnly)
                vDeleteFile(GetBaseFilePath(sFileLocation));
        }

        /// <summary>
        /// Rebuilds sDestination from the base sSource and the delta sDelta (xdelta3 -d). Setting
        /// oAbortHandle stops the tool.
        /// </summary>
        public ErrorCodes MergeDeltaFiles(string sSource, string sDelta, string sDestination, ManualResetEvent oAbortHandle)
        {
            try
            {
                ProcessStartInfo oInfo = new ProcessStartInfo(Platform.GetXdeltaBinName(),
                    string.Format("-d -f -s \"{0}\" \"{1}\" \"{2}\"", sSource, sDelta, sDestination));
                oInfo.UseShellExecute = false;
                oInfo.CreateNoWindow = true;
                _xdeltaProc = Process.Start(oInfo);
                while (!_xdeltaProc.WaitForExit(200))
                {
                    if (oAbortHandle != null && oAbortHandle.WaitOne(0))
                    {
                        AbortXDeltaOPs();
                        return ErrorCodes.ErrAborted;
                    }
                }
                return _xdeltaProc.ExitCode == 0 ? ErrorCodes.ErrSuccess : ErrorCodes.ErrFailedMerge;
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("xdelta3 merge failed for " + sDestination, ex);
                return ErrorCodes.ErrFailedMerge;
            }
            finally
            {
                _xdeltaProc = null;
            }
        }

        private static void vDeleteFile(string sPath)
        {
            try
            {
                if (File.Exists(sPath))
                    File.Delete(sPath);
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to delete file: " + sPath + " " + ex.Message);
            }
        }
    }
}
