// Stand-in for the online backup service: the restore actions — the Download and DownloadRange listings, the cold-storage
// job (DownloadMultipleCold(Range), StartRestoreCold, ListCompletedCold), RemoteRestore — and the links they point at.
// Answered from the store: the current files, their older versions (V_Number 1, 2, 3… in upload order) and the copies
// Remove took away (listed with the Deleted flag). Wire forms: the restore request classes.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace DalvoniaServer
{
    public partial class OnlineServer
    {
        private const ulong uFlagFolder = 0x1;
        private const ulong uFlagCompressed = 0x2;
        private const ulong uFlagDeleted = 0x8;

        /// <summary>One restorable copy: a version of a stored file, or of one Remove took away.</summary>
        private class RestoreEntry
        {
            public ServerStore.FileRecord oRecord;
            public bool bRemoved;
            public int nVersion;
            public long lSize;
            public long lModificationDate;
            public long lBackupDate;
            public string sFile;
            public int nID;
            public bool bSkipped;
            public bool bReady;
            public bool bAcknowledged;
        }

        private class ColdJob
        {
            public int nLastID;
            public List<RestoreEntry> lstEntries = new List<RestoreEntry>();
        }

        private readonly Dictionary<string, ColdJob> dicColdJobs = new Dictionary<string, ColdJob>();
        private int nLastColdJob;

        /// <summary>The path as backed up, '/' separators, no ':', the storage prefix "0/" dropped ("0//tmp/a" → "/tmp/a").</summary>
        private static string sRestorePath(ServerStore.FileRecord oRecord)
        {
            string sPath = oRecord.sPath.Replace('\\', '/').Replace(":", "");
            return sPath.StartsWith("0/") ? sPath.Substring(2) : sPath;
        }

        /// <summary>A file hash names the file; a folder hash names any of its ancestor folders ("0" = the whole machine).</summary>
        private static bool bMatches(string sPath, HashSet<string> setWanted, bool bFolder)
        {
            if (!bFolder)
                return setWanted.Overlaps(PathHash.setPathHashes(sPath, sPath));
            if (setWanted.Contains("0"))
                return true;
            int nSlash;
            while ((nSlash = sPath.LastIndexOf('/')) > 0)
            {
                sPath = sPath.Substring(0, nSlash);
                if (setWanted.Overlaps(PathHash.setPathHashes(sPath, sPath)))
                    return true;
            }
            return false;
        }

        /// <summary>Every version of a stored (or removed) file whose content is still kept, the current one first.</summary>
        private List<RestoreEntry> lstVersions(string sGuid, ServerStore.FileRecord oRecord, bool bRemoved)
        {
            List<RestoreEntry> lstEntries = new List<RestoreEntry>();
            lstEntries.Add(new RestoreEntry { nVersion = oRecord.nVersion, lSize = oRecord.lSize,
                lModificationDate = oRecord.lModificationDate, lBackupDate = oRecord.lBackupDate });
            foreach (ServerStore.FileVersion oVersion in oRecord.lstOlderVersions.OrderByDescending(v => v.nNumber))
            {
                lstEntries.Add(new RestoreEntry { nVersion = oVersion.nNumber, lSize = oVersion.lSize,
                    lModificationDate = oVersion.lModificationDate, lBackupDate = oVersion.lBackupDate });
            }
            foreach (RestoreEntry oEntry in lstEntries)
            {
                oEntry.oRecord = oRecord;
                oEntry.bRemoved = bRemoved;
                oEntry.sFile = oStore.sVersionFile(sGuid, oRecord, oEntry.nVersion, bRemoved);
            }
            return lstEntries.Where(e => e.sFile != null).ToList();
        }

        /// <summary>
        /// The copies a Download/DownloadRange request names (Files of path hashes, IsFolder): per matching file its current
        /// version, version V_Number, or the newest version whose backup (DATE_OPTION 0) or modification (1) date lies in
        /// [DATE_FROM, DATE_TO] (0 = open). Files Remove took away come after the stored ones, unless stored again.
        /// </summary>
        private List<RestoreEntry> lstRestoreListing(Request oRequest, string sGuid, Dictionary<string, string> dicValues)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(oRequest.sBodyText());
            HashSet<string> setWanted = new HashSet<string>(xDoc.SelectNodes("Root/Settings/Files/File").Cast<XmlNode>().Select(x => x.InnerText.Trim()));
            bool bFolder = string.Equals(sValue(dicValues, "IsFolder"), "True", StringComparison.OrdinalIgnoreCase);
            bool bRange = oRequest.sAction.EndsWith("Range");
            long lFrom = lParse(sValue(dicValues, "DATE_FROM"));
            long lTo = lParse(sValue(dicValues, "DATE_TO"));
            bool bByModification = sValue(dicValues, "DATE_OPTION") == "1";
            string sVersion = sValue(dicValues, "V_Number");

            List<ServerStore.FileRecord> lstStored = oStore.lstAllRecords(sGuid);
            HashSet<string> setStored = new HashSet<string>(lstStored.Select(r => r.sNormal));
            List<ServerStore.FileRecord> lstRemoved = oStore.lstRemovedRecords(sGuid).Where(r => !setStored.Contains(r.sNormal)).ToList();
            List<RestoreEntry> lstListing = new List<RestoreEntry>();
            foreach (ServerStore.FileRecord oRecord in lstStored.Concat(lstRemoved))
            {
                bool bRemoved = lstRemoved.Contains(oRecord);
                if (!bMatches(sRestorePath(oRecord), setWanted, bFolder))
                    continue;
                List<RestoreEntry> lstCopies = lstVersions(sGuid, oRecord, bRemoved);
                RestoreEntry oChosen;
                if (sVersion.Length > 0)
                    oChosen = lstCopies.FirstOrDefault(e => e.nVersion.ToString() == sVersion);
                else if (bRange)
                    oChosen = lstCopies.FirstOrDefault(e => (bByModification ? e.lModificationDate : e.lBackupDate) >= lFrom
                        && (lTo == 0 || (bByModification ? e.lModificationDate : e.lBackupDate) <= lTo));
                else
                    oChosen = lstCopies.FirstOrDefault();
                if (oChosen != null)
                    lstListing.Add(oChosen);
            }
            return lstListing;
        }

        /// <summary>Flag as uploaded, but Compressed cleared (the store keeps the plain bytes) and Deleted for removed files.</summary>
        private string sEntryXml(string sGuid, RestoreEntry oEntry, bool bWithUrl)
        {
            ulong uFlags = (oEntry.oRecord.uFlags & ~(uFlagFolder | uFlagCompressed)) | (oEntry.bRemoved ? uFlagDeleted : 0);
            StringBuilder sbXml = new StringBuilder("<File");
            if (oEntry.nID > 0)
                sbXml.Append(" ID=\"").Append(oEntry.nID).Append("\"");
            sbXml.Append(" Path=\"").Append(sAttr(sRestorePath(oEntry.oRecord))).Append("\"");
            if (bWithUrl)
                sbXml.Append(" URL=\"").Append(sAttr(sEntryUrl(sGuid, oEntry))).Append("\"");
            sbXml.Append(" M_date=\"").Append(oEntry.lModificationDate).Append("\" B_date=\"").Append(oEntry.lBackupDate)
                .Append("\" Flag=\"").Append(uFlags).Append("\" Att=\"").Append(oEntry.oRecord.uAttributes)
                .Append("\" C_Size=\"").Append(new FileInfo(oEntry.sFile).Length).Append("\" O_Size=\"").Append(oEntry.lSize).Append("\"/>");
            return sbXml.ToString();
        }

        /// <summary>The link of a copy: the plain link for the current content, "?v=N" for an older version, "?removed=N" for a removed file.</summary>
        private string sEntryUrl(string sGuid, RestoreEntry oEntry)
        {
            string sLink = sLinkFor(sGuid, oEntry.oRecord.sNormal);
            if (oEntry.bRemoved)
                return sLink + "?removed=" + oEntry.nVersion;
            return oEntry.nVersion == oEntry.oRecord.nVersion ? sLink : sLink + "?v=" + oEntry.nVersion;
        }

        /// <summary>The stored file a link names (vServeLink), with the version or removed copy its query asks for.</summary>
        private string sLinkedFile(string sGuid, string sRemotePath, NameValueCollection colQuery)
        {
            string sVersion = colQuery["v"];
            string sRemoved = colQuery["removed"];
            if (sVersion == null && sRemoved == null)
                return oStore.sGetStoredFile(sGuid, sRemotePath);
            string sNormal = ServerStore.sNormalize(sRemotePath);
            ServerStore.FileRecord oRecord = sRemoved != null ? oStore.lstRemovedRecords(sGuid).FirstOrDefault(r => r.sNormal == sNormal)
                : oStore.oGetRecord(sGuid, sRemotePath);
            return oRecord == null ? null : oStore.sVersionFile(sGuid, oRecord, (int)lParse(sRemoved ?? sVersion), sRemoved != null);
        }

        /// <summary>Download, DownloadRange: folders are paged (Index × Limit), files answered in one page.</summary>
        private Reply oDownloadListing(Request oRequest, string sGuid, Dictionary<string, string> dicValues)
        {
            List<RestoreEntry> lstListing = lstRestoreListing(oRequest, sGuid, dicValues);
            int nLimit;
            int nPage = nPageOf(dicValues, out nLimit);
            bool bFolder = string.Equals(sValue(dicValues, "IsFolder"), "True", StringComparison.OrdinalIgnoreCase);
            IEnumerable<RestoreEntry> lstPage = bFolder ? lstListing.Skip(nPage * nLimit).Take(nLimit) : lstListing;
            bool bMore = bFolder && (long)(nPage + 1) * nLimit < lstListing.Count;
            StringBuilder sbXml = new StringBuilder("<Files IsThereMore=\"" + (bMore ? "true" : "false") + "\">");
            foreach (RestoreEntry oEntry in lstPage)
                sbXml.Append(sEntryXml(sGuid, oEntry, true));
            return new Reply(nSuccess, "").Text(sbXml.Append("</Files>").ToString());
        }

        private static HashSet<string> setIds(string sList)
        {
            return new HashSet<string>((sList ?? "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
        }

        private ColdJob oFindColdJob(string sJobId)
        {
            ColdJob oJob;
            return dicColdJobs.TryGetValue(sJobId ?? "", out oJob) ? oJob : null;
        }

        /// <summary>
        /// DownloadMultipleCold(Range): the listing as Download(Range), each copy with an ID of the job (header JobID: a new
        /// job for "-1" or an unknown one). Skip names IDs of the job the client will not restore.
        /// </summary>
        private Reply oColdListing(Request oRequest, string sGuid, Dictionary<string, string> dicValues)
        {
            List<RestoreEntry> lstListing = lstRestoreListing(oRequest, sGuid, dicValues);
            int nLimit;
            int nPage = nPageOf(dicValues, out nLimit);
            bool bFolder = string.Equals(sValue(dicValues, "IsFolder"), "True", StringComparison.OrdinalIgnoreCase);
            IEnumerable<RestoreEntry> lstPage = bFolder ? lstListing.Skip(nPage * nLimit).Take(nLimit) : lstListing;
            bool bMore = bFolder && (long)(nPage + 1) * nLimit < lstListing.Count;
            StringBuilder sbXml = new StringBuilder("<Files IsThereMore=\"" + (bMore ? "true" : "false") + "\">");
            string sJobId = sValue(dicValues, "JobID");
            lock (dicColdJobs)
            {
                ColdJob oJob = oFindColdJob(sJobId);
                if (oJob == null)
                {
                    sJobId = (++nLastColdJob).ToString();
                    oJob = new ColdJob();
                    dicColdJobs[sJobId] = oJob;
                }
                vSkipColdEntries(oJob, sValue(dicValues, "Skip"));
                foreach (RestoreEntry oEntry in lstPage)
                {
                    RestoreEntry oInJob = oJob.lstEntries.FirstOrDefault(e => e.oRecord.sNormal == oEntry.oRecord.sNormal
                        && e.bRemoved == oEntry.bRemoved && e.nVersion == oEntry.nVersion);
                    if (oInJob == null)
                    {
                        oInJob = oEntry;
                        oInJob.nID = ++oJob.nLastID;
                        oJob.lstEntries.Add(oInJob);
                    }
                    sbXml.Append(sEntryXml(sGuid, oInJob, false));
                }
            }
            return new Reply(nSuccess, "").Header("JobID", sJobId).Text(sbXml.Append("</Files>").ToString());
        }

        private static void vSkipColdEntries(ColdJob oJob, string sSkip)
        {
            HashSet<string> setSkip = setIds(sSkip);
            foreach (RestoreEntry oEntry in oJob.lstEntries.Where(e => setSkip.Contains(e.nID.ToString())))
                oEntry.bSkipped = true;
        }

        /// <summary>StartRestoreCold: the job's copies, but those in Skip, become ready (the store holds them all at once).</summary>
        private Reply oStartRestoreCold(Dictionary<string, string> dicValues)
        {
            lock (dicColdJobs)
            {
                ColdJob oJob = oFindColdJob(sValue(dicValues, "JobID"));
                if (oJob == null)
                    return new Reply(nIOError, "No cold storage job " + sValue(dicValues, "JobID"));
                vSkipColdEntries(oJob, sValue(dicValues, "Skip"));
                foreach (RestoreEntry oEntry in oJob.lstEntries.Where(e => !e.bSkipped))
                    oEntry.bReady = true;
            }
            return new Reply(nSuccess, "");
        }

        /// <summary>ListCompletedCold: FileIDs acknowledges what the client got; answers the ready copies not yet acknowledged.</summary>
        private Reply oListCompletedCold(string sGuid, Dictionary<string, string> dicValues)
        {
            StringBuilder sbXml = new StringBuilder("<Files IsThereMore=\"false\">");
            lock (dicColdJobs)
            {
                ColdJob oJob = oFindColdJob(sValue(dicValues, "JobID"));
                if (oJob == null)
                    return new Reply(nIOError, "No cold storage job " + sValue(dicValues, "JobID"));
                HashSet<string> setAcknowledged = setIds(sValue(dicValues, "FileIDs"));
                foreach (RestoreEntry oEntry in oJob.lstEntries.Where(e => setAcknowledged.Contains(e.nID.ToString())))
                    oEntry.bAcknowledged = true;
                foreach (RestoreEntry oEntry in oJob.lstEntries.Where(e => e.bReady && !e.bAcknowledged))
                {
                    string sFileXml = sEntryXml(sGuid, oEntry, true);
                    sbXml.Append(sFileXml.Substring(0, sFileXml.Length - 2)).Append(" Status=\"1\" Start=\"0\" End=\"0\"/>");
                }
            }
            return new Reply(nSuccess, "").Text(sbXml.Append("</Files>").ToString());
        }

        private string sRemoteRestoreFile(string sGuid)
        {
            return Path.Combine(sRoot, "remoterestore", ServerStore.sSafeGuid(sGuid) + ".xml");
        }

        /// <summary>RemoteRestore: the &lt;root&gt; request set for this machine (vSetRemoteRestore), as it was set.</summary>
        private Reply oRemoteRestore(string sGuid, Dictionary<string, string> dicValues)
        {
            string sFile = sRemoteRestoreFile(sValue(dicValues, "GUID").Length > 0 ? sValue(dicValues, "GUID") : sGuid);
            if (!File.Exists(sFile))
                return new Reply(nFileNotFoundRemotely, "No remote restore request for this machine");
            return new Reply(nSuccess, "").Text(File.ReadAllText(sFile));
        }

        /// <summary>Sets the restore request (&lt;root&gt;…&lt;/root&gt;) the web interface would leave for a machine; null removes it.</summary>
        public void vSetRemoteRestore(string sGuid, string sRootXml)
        {
            string sFile = sRemoteRestoreFile(sGuid);
            if (sRootXml == null)
            {
                File.Delete(sFile);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(sFile));
            File.WriteAllText(sFile, sRootXml);
        }
    }
}
