using System;
using System.Collections.Generic;
using System.Xml;
using Dalvonia.CommonTypes;

namespace Dalvonia.BackupManager
{
    /// <summary>
    /// Counts the files a run backs up and keeps the ones that failed. SendFailedFiles writes the
    /// report (backed-up count, pending count, failed files) to the job's BackupStatusReportsPath.
    /// </summary>
    internal class FilesReport
    {
        public delegate void RequestPendingCountDelegate();
        public event RequestPendingCountDelegate _requestPendningCount;

        private readonly object m_oLock = new object();
        private readonly List<string> m_lstFailedFiles = new List<string>();
        private int m_nBackedupCount;
        private int m_nPendingCount;
        private bool m_bAborted;

        public void AddFile(string sFilePath, FilesReportHelper.FileState enumState, FileFlags.FlagsNumbers enumFlags)
        {
            lock (m_oLock)
            {
                // After AbortFilesReporter every later call is ignored, and nothing in this class
                // clears the flag.
                if (m_bAborted)
                    return;
                if (enumState == FilesReportHelper.FileState.Success)
                {
                    m_nBackedupCount++;
                    // A success after an earlier failure clears that path from the failed list.
                    // Remove does nothing when the path is absent.
                    m_lstFailedFiles.Remove(sFilePath);
                }
                else if (!m_lstFailedFiles.Contains(sFilePath))
                    m_lstFailedFiles.Add(sFilePath);
            }
        }

        public void SetPendingCount(int nCount)
        {
            lock (m_oLock)
            {
                m_nPendingCount = nCount;
            }
        }

        public int GetBackedupCount(bool bReset)
        {
            lock (m_oLock)
            {
                int nCount = m_nBackedupCount;
                // Reading and clearing happen under one lock, so no success counted between them
                // is lost.
                if (bReset)
                    m_nBackedupCount = 0;
                return nCount;
            }
        }

        public void SendFailedFiles()
        {
            // Raised before the lock, so a handler can refresh the count through SetPendingCount
            // and the report carries the value set there.
            if (_requestPendningCount != null)
                _requestPendningCount();
            lock (m_oLock)
            {
                try
                {
                    XmlDocument xdocReport = new XmlDocument();
                    XmlElement xeRoot = xdocReport.CreateElement("BackupReport");
                    xdocReport.AppendChild(xeRoot);
                    xeRoot.SetAttribute("BackedUp", m_nBackedupCount.ToString());
                    xeRoot.SetAttribute("Pending", m_nPendingCount.ToString());
                    foreach (string sFailed in m_lstFailedFiles)
                        xeRoot.AppendChild(xdocReport.CreateElement("Failed")).InnerText = sFailed;
                    Settings.SaveXml(xdocReport, Settings.GetInstance()._DalvoniaPaths.BackupStatusReportsPath);
                }
                catch (Exception ex)
                {
                    // A failed write is only logged. The counts and failed list stay as they were.
                    CoreStaticMembers.ologger.LogException("FilesReport: failed writing the report", ex);
                }
            }
        }

        public void AbortFilesReporter()
        {
            lock (m_oLock)
            {
                m_bAborted = true;
            }
        }
    }
}
