// Stand-in for the online backup service: its store on disk, from which every answer is computed.
//   accounts.xml                               accounts (e-mail, password, plan; --user and SignupAndActivate add them)
//   machines/{GUID}/machine.xml                the machine record (activation fields, status, flags, policy, ...)
//   machines/{GUID}/files/{path}               the current content of each uploaded file
//   machines/{GUID}/meta/{path}.xml            what the upload said about it, and its versions
//   machines/{GUID}/versions/{path}/{n}        older versions
//   machines/{GUID}/removed/...                files taken away by Remove (listed by GetDeletedFiles, restorable)
//   machines/{GUID}/incoming/...               chunks of uploads not finished yet
//   machines/{GUID}/thumbs, data; logs/{e-mail} thumbnails ({path}.small/.large + .hash), data archives (PutData), sent logs
//   remoterestore/{GUID}.xml                   the remote restore request of a machine (OnlineServer.vSetRemoteRestore)
// A remote path "C:\Users\a.txt" or "/home/u/a.txt" is kept as "C/Users/a.txt" or "home/u/a.txt".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace DalvoniaServer
{
    public class ServerStore
    {
        public const int nStatusActive = 0;
        public const int nStatusArchive = 2;
        public const int nStatusDeleted = 5;

        public readonly object oLock = new object();
        public string sRoot { get; private set; }

        public class Account
        {
            public string sEmail;
            public string sPassword;
            public string sName = "";
            public int nPlanType;
            public long lCapacity;
            public long lColdCapacity;
            public bool bIsPremium;
            public int nComputersCapacity = 1;
            public int nSubFreq = 1;
            public string sAccountToken = "";
            public DateTime dtCreated;
            public DateTime dtRegEnd;
        }

        public class Machine
        {
            public string sGuid;
            public string sEmail = "";
            public string sComputerName = "";
            public int nStatus;
            public int nFlags;
            public string sEncryptionPassword = "";
            public bool bCustomEncryption;
            public string sEnableStream = "";
            public DateTime dtLastActivity;
            public DateTime dtLastBackup;
            public string sPolicyXml;
            public Dictionary<string, string> dicFields = new Dictionary<string, string>();
            public Dictionary<string, string> dicStatistics = new Dictionary<string, string>();
        }

        public class FileVersion
        {
            public int nNumber;
            public long lSize;
            public long lStoredSize;
            public long lModificationDate;
            public long lBackupDate;
            public string sHash = "";
        }

        public class FileRecord
        {
            public string sPath = "";
            public string sNormal = "";
            public long lSize;
            public long lStoredSize;
            public long lCompressedSize;
            public long lUnCompressedSize;
            public string sHash = "";
            public ulong uFlags;
            public uint uAttributes;
            public long lModificationDate;
            public long lCreationDate;
            public long lBackupDate;
            public long lCost;
            public int nVersion;
            public Dictionary<string, string> dicHeaders = new Dictionary<string, string>();
            public List<FileVersion> lstOlderVersions = new List<FileVersion>();
        }

        public ServerStore(string sRootDir)
        {
            sRoot = sRootDir;
            Directory.CreateDirectory(sRoot);
            Directory.CreateDirectory(Path.Combine(sRoot, "machines"));
        }

        #region paths

        /// <summary>"C:\Users\a.txt" → "C/Users/a.txt"; "/home/u/a" → "home/u/a"; empty, "." and ".." parts dropped.</summary>
        public static string sNormalize(string sRemotePath)
        {
            string sPath = (sRemotePath ?? "").Replace('\\', '/').Replace(":", "");
            string sNormal = string.Join("/", sPath.Split('/').Where(s => s.Length > 0 && s != "." && s != ".."));
            // A Unix client names a stored file both "0//home/a.txt" (the upload's storage
            // prefix) and "HD/home/a.txt" (its remove requests): both are the same file.
            return sNormal.StartsWith("HD/") ? "0/" + sNormal.Substring(3) : sNormal;
        }

        public static string sSafeGuid(string sGuid)
        {
            string sSafe = new string((sGuid ?? "").Trim().Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '{' || c == '}' ? c : '_').ToArray());
            return sSafe.Length == 0 ? "_" : sSafe;
        }

        private static string sLocal(string sNormal)
        {
            return sNormal.Replace('/', Path.DirectorySeparatorChar);
        }

        public string sMachineDir(string sGuid)
        {
            return Path.Combine(sRoot, "machines", sSafeGuid(sGuid));
        }

        private string sArea(string sGuid, string sArea)
        {
            return Path.Combine(sMachineDir(sGuid), sArea);
        }

        private string sFilePath(string sGuid, string sNormal)
        {
            return Path.Combine(sArea(sGuid, "files"), sLocal(sNormal));
        }

        private string sMetaPath(string sGuid, string sNormal)
        {
            return Path.Combine(sArea(sGuid, "meta"), sLocal(sNormal)) + ".xml";
        }

        private string sVersionsDir(string sGuid, string sNormal)
        {
            return Path.Combine(sArea(sGuid, "versions"), sLocal(sNormal));
        }

        private static void vEnsureParent(string sPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(sPath));
        }

        /// <summary>The file that holds the current content of a remote path, or null.</summary>
        public string sGetStoredFile(string sGuid, string sRemotePath)
        {
            string sFile = sFilePath(sGuid, sNormalize(sRemotePath));
            return File.Exists(sFile) ? sFile : null;
        }

        #endregion

        #region accounts

        private string sAccountsPath()
        {
            return Path.Combine(sRoot, "accounts.xml");
        }

        private List<Account> lstLoadAccounts()
        {
            List<Account> lstAccounts = new List<Account>();
            if (!File.Exists(sAccountsPath()))
                return lstAccounts;
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sAccountsPath());
            foreach (XmlElement xAccount in xDoc.DocumentElement.SelectNodes("Account"))
            {
                Account oAccount = new Account();
                oAccount.sEmail = xAccount.GetAttribute("Email");
                oAccount.sPassword = xAccount.GetAttribute("Password");
                oAccount.sName = xAccount.GetAttribute("Name");
                oAccount.nPlanType = int.Parse(xAccount.GetAttribute("PlanType"));
                oAccount.lCapacity = long.Parse(xAccount.GetAttribute("Capacity"));
                oAccount.lColdCapacity = long.Parse(xAccount.GetAttribute("ColdCapacity"));
                oAccount.bIsPremium = xAccount.GetAttribute("IsPremium") == "1";
                oAccount.nComputersCapacity = int.Parse(xAccount.GetAttribute("ComputersCapacity"));
                oAccount.nSubFreq = int.Parse(xAccount.GetAttribute("SubFreq"));
                oAccount.sAccountToken = xAccount.GetAttribute("AccountToken");
                oAccount.dtCreated = DateTime.FromFileTimeUtc(long.Parse(xAccount.GetAttribute("Created")));
                oAccount.dtRegEnd = DateTime.FromFileTimeUtc(long.Parse(xAccount.GetAttribute("RegEnd")));
                lstAccounts.Add(oAccount);
            }
            return lstAccounts;
        }

        private void vSaveAccounts(List<Account> lstAccounts)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement xRoot = xDoc.CreateElement("Accounts");
            xDoc.AppendChild(xRoot);
            foreach (Account oAccount in lstAccounts)
            {
                XmlElement xAccount = xDoc.CreateElement("Account");
                xAccount.SetAttribute("Email", oAccount.sEmail);
                xAccount.SetAttribute("Password", oAccount.sPassword);
                xAccount.SetAttribute("Name", oAccount.sName ?? "");
                xAccount.SetAttribute("PlanType", oAccount.nPlanType.ToString());
                xAccount.SetAttribute("Capacity", oAccount.lCapacity.ToString());
                xAccount.SetAttribute("ColdCapacity", oAccount.lColdCapacity.ToString());
                xAccount.SetAttribute("IsPremium", oAccount.bIsPremium ? "1" : "0");
                xAccount.SetAttribute("ComputersCapacity", oAccount.nComputersCapacity.ToString());
                xAccount.SetAttribute("SubFreq", oAccount.nSubFreq.ToString());
                xAccount.SetAttribute("AccountToken", oAccount.sAccountToken ?? "");
                xAccount.SetAttribute("Created", oAccount.dtCreated.ToFileTimeUtc().ToString());
                xAccount.SetAttribute("RegEnd", oAccount.dtRegEnd.ToFileTimeUtc().ToString());
                xRoot.AppendChild(xAccount);
            }
            xDoc.Save(sAccountsPath());
        }

        public Account oGetAccount(string sEmail)
        {
            lock (oLock)
            {
                return lstLoadAccounts().FirstOrDefault(a => string.Equals(a.sEmail, sEmail, StringComparison.OrdinalIgnoreCase));
            }
        }

        public Account oGetAccountByToken(string sToken)
        {
            lock (oLock)
            {
                return lstLoadAccounts().FirstOrDefault(a => !string.IsNullOrEmpty(sToken) && a.sAccountToken == sToken);
            }
        }

        /// <summary>Adds the account (a free, unpaid plan) or sets its password. Returns false when bOnlyNew and it exists.</summary>
        public bool bSetAccount(string sEmail, string sPassword, string sName = null, bool bOnlyNew = false)
        {
            lock (oLock)
            {
                List<Account> lstAccounts = lstLoadAccounts();
                Account oAccount = lstAccounts.FirstOrDefault(a => string.Equals(a.sEmail, sEmail, StringComparison.OrdinalIgnoreCase));
                if (oAccount != null && bOnlyNew)
                    return false;
                if (oAccount == null)
                {
                    oAccount = new Account();
                    oAccount.sEmail = sEmail;
                    oAccount.dtCreated = DateTime.UtcNow;
                    oAccount.dtRegEnd = oAccount.dtCreated.AddYears(1);
                    oAccount.sAccountToken = Guid.NewGuid().ToString("N");
                    lstAccounts.Add(oAccount);
                }
                oAccount.sPassword = sPassword;
                if (sName != null)
                    oAccount.sName = sName;
                vSaveAccounts(lstAccounts);
                return true;
            }
        }

        /// <summary>Sets another plan for an account (a test's own call; accounts start free and unpaid).</summary>
        public void vSetPlan(string sEmail, int nPlanType, long lCapacity, bool bIsPremium, int nComputersCapacity)
        {
            lock (oLock)
            {
                List<Account> lstAccounts = lstLoadAccounts();
                Account oAccount = lstAccounts.First(a => string.Equals(a.sEmail, sEmail, StringComparison.OrdinalIgnoreCase));
                oAccount.nPlanType = nPlanType;
                oAccount.lCapacity = lCapacity;
                oAccount.bIsPremium = bIsPremium;
                oAccount.nComputersCapacity = nComputersCapacity;
                vSaveAccounts(lstAccounts);
            }
        }

        #endregion

        #region machines

        private string sMachineRecordPath(string sGuid)
        {
            return Path.Combine(sMachineDir(sGuid), "machine.xml");
        }

        public Machine oGetMachine(string sGuid)
        {
            lock (oLock)
            {
                string sPath = sMachineRecordPath(sGuid);
                if (string.IsNullOrEmpty(sGuid) || !File.Exists(sPath))
                    return null;
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(sPath);
                XmlElement xMachine = xDoc.DocumentElement;
                Machine oMachine = new Machine();
                oMachine.sGuid = xMachine.GetAttribute("GUID");
                oMachine.sEmail = xMachine.GetAttribute("Email");
                oMachine.sComputerName = xMachine.GetAttribute("ComputerName");
                oMachine.nStatus = int.Parse(xMachine.GetAttribute("Status"));
                oMachine.nFlags = int.Parse(xMachine.GetAttribute("Flags"));
                oMachine.sEncryptionPassword = xMachine.GetAttribute("EncryptionPassword");
                oMachine.bCustomEncryption = xMachine.GetAttribute("IsCustomEncryption") == "True";
                oMachine.sEnableStream = xMachine.GetAttribute("EnableStream");
                oMachine.dtLastActivity = DateTime.FromFileTimeUtc(long.Parse(xMachine.GetAttribute("LastActivity")));
                oMachine.dtLastBackup = DateTime.FromFileTimeUtc(long.Parse(xMachine.GetAttribute("LastBackup")));
                XmlElement xPolicy = (XmlElement)xMachine.SelectSingleNode("Policy");
                oMachine.sPolicyXml = xPolicy == null ? null : xPolicy.OuterXml;
                foreach (XmlElement xField in xMachine.SelectNodes("Fields/Field"))
                    oMachine.dicFields[xField.GetAttribute("Name")] = xField.InnerText;
                foreach (XmlElement xField in xMachine.SelectNodes("Statistics/Field"))
                    oMachine.dicStatistics[xField.GetAttribute("Name")] = xField.InnerText;
                return oMachine;
            }
        }

        public void vSaveMachine(Machine oMachine)
        {
            lock (oLock)
            {
                XmlDocument xDoc = new XmlDocument();
                XmlElement xMachine = xDoc.CreateElement("Machine");
                xDoc.AppendChild(xMachine);
                xMachine.SetAttribute("GUID", oMachine.sGuid);
                xMachine.SetAttribute("Email", oMachine.sEmail ?? "");
                xMachine.SetAttribute("ComputerName", oMachine.sComputerName ?? "");
                xMachine.SetAttribute("Status", oMachine.nStatus.ToString());
                xMachine.SetAttribute("Flags", oMachine.nFlags.ToString());
                xMachine.SetAttribute("EncryptionPassword", oMachine.sEncryptionPassword ?? "");
                xMachine.SetAttribute("IsCustomEncryption", oMachine.bCustomEncryption ? "True" : "False");
                xMachine.SetAttribute("EnableStream", oMachine.sEnableStream ?? "");
                xMachine.SetAttribute("LastActivity", sFileTime(oMachine.dtLastActivity));
                xMachine.SetAttribute("LastBackup", sFileTime(oMachine.dtLastBackup));
                XmlElement xFields = xDoc.CreateElement("Fields");
                xMachine.AppendChild(xFields);
                foreach (KeyValuePair<string, string> oField in oMachine.dicFields)
                {
                    XmlElement xField = xDoc.CreateElement("Field");
                    xField.SetAttribute("Name", oField.Key);
                    xField.InnerText = oField.Value ?? "";
                    xFields.AppendChild(xField);
                }
                XmlElement xStatistics = xDoc.CreateElement("Statistics");
                xMachine.AppendChild(xStatistics);
                foreach (KeyValuePair<string, string> oField in oMachine.dicStatistics)
                {
                    XmlElement xField = xDoc.CreateElement("Field");
                    xField.SetAttribute("Name", oField.Key);
                    xField.InnerText = oField.Value ?? "";
                    xStatistics.AppendChild(xField);
                }
                if (!string.IsNullOrEmpty(oMachine.sPolicyXml))
                {
                    XmlDocumentFragment xPolicy = xDoc.CreateDocumentFragment();
                    xPolicy.InnerXml = oMachine.sPolicyXml;
                    xMachine.AppendChild(xPolicy);
                }
                Directory.CreateDirectory(sMachineDir(oMachine.sGuid));
                xDoc.Save(sMachineRecordPath(oMachine.sGuid));
            }
        }

        public List<Machine> lstMachinesOf(string sEmail)
        {
            lock (oLock)
            {
                List<Machine> lstMachines = new List<Machine>();
                foreach (string sDir in Directory.GetDirectories(Path.Combine(sRoot, "machines")))
                {
                    if (!File.Exists(Path.Combine(sDir, "machine.xml")))
                        continue;
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.Load(Path.Combine(sDir, "machine.xml"));
                    Machine oMachine = oGetMachine(xDoc.DocumentElement.GetAttribute("GUID"));
                    if (oMachine != null && string.Equals(oMachine.sEmail, sEmail, StringComparison.OrdinalIgnoreCase))
                        lstMachines.Add(oMachine);
                }
                return lstMachines.OrderBy(m => m.sGuid).ToList();
            }
        }

        public void vTouchMachine(string sGuid)
        {
            lock (oLock)
            {
                Machine oMachine = oGetMachine(sGuid);
                if (oMachine == null)
                    return;
                oMachine.dtLastActivity = DateTime.UtcNow;
                vSaveMachine(oMachine);
            }
        }

        /// <summary>Gives the machine and everything stored for it a new GUID.</summary>
        public bool bMoveMachine(string sOldGuid, string sNewGuid)
        {
            lock (oLock)
            {
                Machine oMachine = oGetMachine(sOldGuid);
                if (oMachine == null || Directory.Exists(sMachineDir(sNewGuid)))
                    return false;
                Directory.Move(sMachineDir(sOldGuid), sMachineDir(sNewGuid));
                oMachine.sGuid = sNewGuid;
                vSaveMachine(oMachine);
                return true;
            }
        }

        #endregion

        #region files

        public FileRecord oGetRecord(string sGuid, string sRemotePath)
        {
            lock (oLock)
            {
                return oLoadRecord(sMetaPath(sGuid, sNormalize(sRemotePath)));
            }
        }

        private static FileRecord oLoadRecord(string sMetaFile)
        {
            if (!File.Exists(sMetaFile))
                return null;
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(sMetaFile);
            XmlElement xFile = xDoc.DocumentElement;
            FileRecord oRecord = new FileRecord();
            oRecord.sPath = xFile.GetAttribute("Path");
            oRecord.sNormal = xFile.GetAttribute("Normal");
            oRecord.lSize = long.Parse(xFile.GetAttribute("Size"));
            oRecord.lStoredSize = long.Parse(xFile.GetAttribute("StoredSize"));
            oRecord.lCompressedSize = long.Parse(xFile.GetAttribute("CompressedSize"));
            oRecord.lUnCompressedSize = long.Parse(xFile.GetAttribute("UnCompressedSize"));
            oRecord.sHash = xFile.GetAttribute("Hash");
            oRecord.uFlags = ulong.Parse(xFile.GetAttribute("Flags"));
            oRecord.uAttributes = uint.Parse(xFile.GetAttribute("Attributes"));
            oRecord.lModificationDate = long.Parse(xFile.GetAttribute("ModificationDate"));
            oRecord.lCreationDate = long.Parse(xFile.GetAttribute("CreationDate"));
            oRecord.lBackupDate = long.Parse(xFile.GetAttribute("BackupDate"));
            oRecord.lCost = long.Parse(xFile.GetAttribute("Cost"));
            oRecord.nVersion = int.Parse(xFile.GetAttribute("Version"));
            foreach (XmlElement xHeader in xFile.SelectNodes("Header"))
                oRecord.dicHeaders[xHeader.GetAttribute("Name")] = xHeader.InnerText;
            foreach (XmlElement xVersion in xFile.SelectNodes("Version"))
            {
                FileVersion oVersion = new FileVersion();
                oVersion.nNumber = int.Parse(xVersion.GetAttribute("Number"));
                oVersion.lSize = long.Parse(xVersion.GetAttribute("Size"));
                oVersion.lStoredSize = long.Parse(xVersion.GetAttribute("StoredSize"));
                oVersion.lModificationDate = long.Parse(xVersion.GetAttribute("ModificationDate"));
                oVersion.lBackupDate = long.Parse(xVersion.GetAttribute("BackupDate"));
                oVersion.sHash = xVersion.GetAttribute("Hash");
                oRecord.lstOlderVersions.Add(oVersion);
            }
            return oRecord;
        }

        private static void vSaveRecord(string sMetaFile, FileRecord oRecord)
        {
            XmlDocument xDoc = new XmlDocument();
            XmlElement xFile = xDoc.CreateElement("File");
            xDoc.AppendChild(xFile);
            xFile.SetAttribute("Path", oRecord.sPath ?? "");
            xFile.SetAttribute("Normal", oRecord.sNormal ?? "");
            xFile.SetAttribute("Size", oRecord.lSize.ToString());
            xFile.SetAttribute("StoredSize", oRecord.lStoredSize.ToString());
            xFile.SetAttribute("CompressedSize", oRecord.lCompressedSize.ToString());
            xFile.SetAttribute("UnCompressedSize", oRecord.lUnCompressedSize.ToString());
            xFile.SetAttribute("Hash", oRecord.sHash ?? "");
            xFile.SetAttribute("Flags", oRecord.uFlags.ToString());
            xFile.SetAttribute("Attributes", oRecord.uAttributes.ToString());
            xFile.SetAttribute("ModificationDate", oRecord.lModificationDate.ToString());
            xFile.SetAttribute("CreationDate", oRecord.lCreationDate.ToString());
            xFile.SetAttribute("BackupDate", oRecord.lBackupDate.ToString());
            xFile.SetAttribute("Cost", oRecord.lCost.ToString());
            xFile.SetAttribute("Version", oRecord.nVersion.ToString());
            foreach (KeyValuePair<string, string> oHeader in oRecord.dicHeaders)
            {
                XmlElement xHeader = xDoc.CreateElement("Header");
                xHeader.SetAttribute("Name", oHeader.Key);
                xHeader.InnerText = oHeader.Value ?? "";
                xFile.AppendChild(xHeader);
            }
            foreach (FileVersion oVersion in oRecord.lstOlderVersions)
            {
                XmlElement xVersion = xDoc.CreateElement("Version");
                xVersion.SetAttribute("Number", oVersion.nNumber.ToString());
                xVersion.SetAttribute("Size", oVersion.lSize.ToString());
                xVersion.SetAttribute("StoredSize", oVersion.lStoredSize.ToString());
                xVersion.SetAttribute("ModificationDate", oVersion.lModificationDate.ToString());
                xVersion.SetAttribute("BackupDate", oVersion.lBackupDate.ToString());
                xVersion.SetAttribute("Hash", oVersion.sHash ?? "");
                xFile.AppendChild(xVersion);
            }
            vEnsureParent(sMetaFile);
            xDoc.Save(sMetaFile);
        }

        private string sIncomingDir(string sGuid, string sArea, string sNormal)
        {
            using (SHA1 oSha = SHA1.Create())
            {
                string sKey = BitConverter.ToString(oSha.ComputeHash(Encoding.UTF8.GetBytes(sArea + "|" + sNormal))).Replace("-", "");
                return Path.Combine(sMachineDir(sGuid), "incoming", sKey);
            }
        }

        /// <summary>Keeps one chunk of an upload under its number; a chunk sent again replaces the earlier copy.</summary>
        public void vWriteChunk(string sGuid, string sArea, string sRemotePath, long lChunkNumber, byte[] arrData)
        {
            lock (oLock)
            {
                string sDir = sIncomingDir(sGuid, sArea, sNormalize(sRemotePath));
                Directory.CreateDirectory(sDir);
                File.WriteAllBytes(Path.Combine(sDir, lChunkNumber.ToString("D12")), arrData);
            }
        }

        /// <summary>Joins the chunks received so far, in chunk order, into one temporary file and forgets them.</summary>
        public string sJoinChunks(string sGuid, string sArea, string sRemotePath)
        {
            lock (oLock)
            {
                string sDir = sIncomingDir(sGuid, sArea, sNormalize(sRemotePath));
                string sJoined = Path.Combine(sMachineDir(sGuid), "incoming", Guid.NewGuid().ToString("N") + ".joined");
                Directory.CreateDirectory(Path.GetDirectoryName(sJoined));
                using (FileStream oOut = new FileStream(sJoined, FileMode.Create, FileAccess.Write))
                {
                    if (Directory.Exists(sDir))
                    {
                        foreach (string sChunk in Directory.GetFiles(sDir).OrderBy(s => s, StringComparer.Ordinal))
                        {
                            byte[] arrChunk = File.ReadAllBytes(sChunk);
                            oOut.Write(arrChunk, 0, arrChunk.Length);
                        }
                    }
                }
                if (Directory.Exists(sDir))
                    Directory.Delete(sDir, true);
                return sJoined;
            }
        }

        public string sWriteTemp(string sGuid, byte[] arrData)
        {
            string sTemp = Path.Combine(sMachineDir(sGuid), "incoming", Guid.NewGuid().ToString("N") + ".joined");
            vEnsureParent(sTemp);
            File.WriteAllBytes(sTemp, arrData);
            return sTemp;
        }

        /// <summary>
        /// Makes the temporary file the current content of the remote path. The content it replaces becomes the previous
        /// version. oRecord carries what the upload said about the file.
        /// </summary>
        public FileRecord oCommit(string sGuid, string sRemotePath, string sTempFile, FileRecord oRecord)
        {
            lock (oLock)
            {
                string sNormal = sNormalize(sRemotePath);
                string sTarget = sFilePath(sGuid, sNormal);
                FileRecord oOld = oLoadRecord(sMetaPath(sGuid, sNormal));
                oRecord.sPath = sRemotePath;
                oRecord.sNormal = sNormal;
                oRecord.lStoredSize = new FileInfo(sTempFile).Length;
                oRecord.lBackupDate = DateTime.UtcNow.ToFileTimeUtc();
                oRecord.nVersion = 1;
                if (oOld != null && File.Exists(sTarget))
                {
                    string sVersionFile = Path.Combine(sVersionsDir(sGuid, sNormal), oOld.nVersion.ToString());
                    vEnsureParent(sVersionFile);
                    if (File.Exists(sVersionFile))
                        File.Delete(sVersionFile);
                    File.Move(sTarget, sVersionFile);
                    oRecord.lstOlderVersions.AddRange(oOld.lstOlderVersions);
                    FileVersion oVersion = new FileVersion();
                    oVersion.nNumber = oOld.nVersion;
                    oVersion.lSize = oOld.lSize;
                    oVersion.lStoredSize = oOld.lStoredSize;
                    oVersion.lModificationDate = oOld.lModificationDate;
                    oVersion.lBackupDate = oOld.lBackupDate;
                    oVersion.sHash = oOld.sHash;
                    oRecord.lstOlderVersions.Add(oVersion);
                    oRecord.nVersion = oOld.nVersion + 1;
                }
                if (Directory.Exists(sTarget))
                    throw new IOException("A folder is stored at " + sNormal);
                vEnsureParent(sTarget);
                if (File.Exists(sTarget))
                    File.Delete(sTarget);
                File.Move(sTempFile, sTarget);
                vSaveRecord(sMetaPath(sGuid, sNormal), oRecord);
                return oRecord;
            }
        }

        /// <summary>Stores a whole file outside the versioned tree (thumbnails, data archives, logs).</summary>
        public string sStoreSide(string sAreaDir, string sName, string sTempFile)
        {
            lock (oLock)
            {
                string sTarget = Path.Combine(sAreaDir, sLocal(sNormalize(sName)));
                vEnsureParent(sTarget);
                if (File.Exists(sTarget))
                    File.Delete(sTarget);
                File.Move(sTempFile, sTarget);
                return sTarget;
            }
        }

        public string sThumbsDir(string sGuid)
        {
            return sArea(sGuid, "thumbs");
        }

        public string sDataDir(string sGuid)
        {
            return sArea(sGuid, "data");
        }

        public string sGetDataFile(string sGuid, string sName)
        {
            string sFile = Path.Combine(sDataDir(sGuid), sLocal(sNormalize(sName)));
            return File.Exists(sFile) ? sFile : null;
        }

        public string sLogsDir(string sEmail)
        {
            return Path.Combine(sRoot, "logs", sSafeGuid(sEmail));
        }

        /// <summary>Every current file record of the machine (with bDataMissing, those whose stored content is gone), in path order.</summary>
        public List<FileRecord> lstAllRecords(string sGuid, bool bDataMissing = false)
        {
            lock (oLock)
            {
                List<FileRecord> lstRecords = new List<FileRecord>();
                string sMetaDir = sArea(sGuid, "meta");
                if (!Directory.Exists(sMetaDir))
                    return lstRecords;
                foreach (string sMeta in Directory.GetFiles(sMetaDir, "*.xml", SearchOption.AllDirectories))
                {
                    FileRecord oRecord = oLoadRecord(sMeta);
                    if (oRecord != null && File.Exists(sFilePath(sGuid, oRecord.sNormal)) != bDataMissing)
                        lstRecords.Add(oRecord);
                }
                return lstRecords.OrderBy(r => r.sNormal, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>Finds the stored path an entry names: the path itself, or a decimal path hash the client computed.</summary>
        public string sResolve(string sGuid, string sEntry)
        {
            lock (oLock)
            {
                string sNormal = sNormalize(sEntry);
                if (File.Exists(sFilePath(sGuid, sNormal)) || Directory.Exists(sFilePath(sGuid, sNormal))
                    || File.Exists(sMetaPath(sGuid, sNormal)))
                    return sNormal;
                string sTrimmed = (sEntry ?? "").Trim();
                if (sTrimmed.Length > 0 && sTrimmed.All(char.IsDigit))
                {
                    foreach (FileRecord oRecord in lstAllRecords(sGuid))
                    {
                        if (PathHash.setPathHashes(oRecord.sPath, oRecord.sNormal).Contains(sTrimmed))
                            return oRecord.sNormal;
                    }
                    foreach (FileRecord oRecord in lstRemovedRecords(sGuid))
                    {
                        if (PathHash.setPathHashes(oRecord.sPath, oRecord.sNormal).Contains(sTrimmed))
                            return oRecord.sNormal;
                    }
                }
                return null;
            }
        }

        public class FolderEntry
        {
            public string sName;
            public bool bIsFolder;
            public long lSize;
            public long lModificationDate;
            public ulong uFlags;
        }

        /// <summary>The direct children of a stored folder: sub-folders first, then files, each in name order.</summary>
        public List<FolderEntry> lstListFolder(string sGuid, string sRemoteFolder)
        {
            lock (oLock)
            {
                List<FolderEntry> lstEntries = new List<FolderEntry>();
                string sNormal = sNormalize(sRemoteFolder);
                string sDir = sNormal.Length == 0 ? sArea(sGuid, "files") : sFilePath(sGuid, sNormal);
                if (!Directory.Exists(sDir))
                    return lstEntries;
                foreach (string sSub in Directory.GetDirectories(sDir).OrderBy(s => s, StringComparer.Ordinal))
                {
                    FolderEntry oEntry = new FolderEntry();
                    oEntry.sName = Path.GetFileName(sSub);
                    oEntry.bIsFolder = true;
                    oEntry.uFlags = 1;
                    oEntry.lModificationDate = Directory.GetLastWriteTimeUtc(sSub).ToFileTimeUtc();
                    lstEntries.Add(oEntry);
                }
                foreach (string sFile in Directory.GetFiles(sDir).OrderBy(s => s, StringComparer.Ordinal))
                {
                    string sName = Path.GetFileName(sFile);
                    FileRecord oRecord = oLoadRecord(sMetaPath(sGuid, sNormal.Length == 0 ? sName : sNormal + "/" + sName));
                    FolderEntry oEntry = new FolderEntry();
                    oEntry.sName = sName;
                    oEntry.lSize = oRecord != null ? oRecord.lSize : new FileInfo(sFile).Length;
                    oEntry.lModificationDate = oRecord != null ? oRecord.lModificationDate : File.GetLastWriteTimeUtc(sFile).ToFileTimeUtc();
                    oEntry.uFlags = oRecord != null ? oRecord.uFlags & ~1UL : 0;
                    lstEntries.Add(oEntry);
                }
                return lstEntries;
            }
        }

        public void vMakeFolder(string sGuid, string sRemoteFolder)
        {
            lock (oLock)
            {
                Directory.CreateDirectory(sFilePath(sGuid, sNormalize(sRemoteFolder)));
            }
        }

        public bool bFolderExists(string sGuid, string sRemoteFolder)
        {
            return Directory.Exists(sFilePath(sGuid, sNormalize(sRemoteFolder)));
        }

        private static void vMoveAny(string sFrom, string sTo)
        {
            if (File.Exists(sFrom))
            {
                vEnsureParent(sTo);
                if (File.Exists(sTo))
                    File.Delete(sTo);
                File.Move(sFrom, sTo);
            }
            else if (Directory.Exists(sFrom))
            {
                vEnsureParent(sTo);
                if (Directory.Exists(sTo))
                    Directory.Delete(sTo, true);
                Directory.Move(sFrom, sTo);
            }
        }

        private static void vDeleteAny(string sPath)
        {
            if (File.Exists(sPath))
                File.Delete(sPath);
            else if (Directory.Exists(sPath))
                Directory.Delete(sPath, true);
        }

        /// <summary>Renames a stored file or folder with its record and versions. False when nothing is stored there.</summary>
        public bool bRename(string sGuid, string sOldPath, string sNewPath)
        {
            lock (oLock)
            {
                string sOld = sResolve(sGuid, sOldPath);
                if (sOld == null)
                    return false;
                string sNew = sNormalize(sNewPath);
                bool bFolder = Directory.Exists(sFilePath(sGuid, sOld));
                vMoveAny(sFilePath(sGuid, sOld), sFilePath(sGuid, sNew));
                vMoveAny(sVersionsDir(sGuid, sOld), sVersionsDir(sGuid, sNew));
                if (bFolder)
                {
                    string sOldMetaDir = Path.Combine(sArea(sGuid, "meta"), sLocal(sOld));
                    string sNewMetaDir = Path.Combine(sArea(sGuid, "meta"), sLocal(sNew));
                    vMoveAny(sOldMetaDir, sNewMetaDir);
                    if (Directory.Exists(sNewMetaDir))
                    {
                        foreach (string sMeta in Directory.GetFiles(sNewMetaDir, "*.xml", SearchOption.AllDirectories))
                        {
                            FileRecord oRecord = oLoadRecord(sMeta);
                            string sTail = oRecord.sNormal.Substring(sOld.Length);
                            oRecord.sNormal = sNew + sTail;
                            oRecord.sPath = sNewPath.TrimEnd('/', '\\') + sTail.Replace("/", sNewPath.Contains("\\") ? "\\" : "/");
                            vSaveRecord(sMeta, oRecord);
                        }
                    }
                }
                else
                {
                    FileRecord oRecord = oLoadRecord(sMetaPath(sGuid, sOld));
                    if (oRecord != null)
                    {
                        File.Delete(sMetaPath(sGuid, sOld));
                        oRecord.sNormal = sNew;
                        oRecord.sPath = sNewPath;
                        vSaveRecord(sMetaPath(sGuid, sNew), oRecord);
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Remove: the file (or folder) leaves the current tree for the removed area and is listed by GetDeletedFiles.
        /// </summary>
        public bool bRemove(string sGuid, string sRemotePath)
        {
            lock (oLock)
            {
                string sNormal = sResolve(sGuid, sRemotePath);
                if (sNormal == null)
                    return false;
                string sRemoved = sArea(sGuid, "removed");
                List<FileRecord> lstTaken = new List<FileRecord>();
                if (Directory.Exists(sFilePath(sGuid, sNormal)))
                {
                    string sMetaDir = Path.Combine(sArea(sGuid, "meta"), sLocal(sNormal));
                    if (Directory.Exists(sMetaDir))
                        lstTaken.AddRange(Directory.GetFiles(sMetaDir, "*.xml", SearchOption.AllDirectories).Select(oLoadRecord));
                    vMoveAny(sMetaDir, Path.Combine(sRemoved, "meta", sLocal(sNormal)));
                }
                else
                {
                    FileRecord oRecord = oLoadRecord(sMetaPath(sGuid, sNormal));
                    if (oRecord != null)
                        lstTaken.Add(oRecord);
                    vMoveAny(sMetaPath(sGuid, sNormal), Path.Combine(sRemoved, "meta", sLocal(sNormal)) + ".xml");
                }
                vMoveAny(sFilePath(sGuid, sNormal), Path.Combine(sRemoved, "files", sLocal(sNormal)));
                vMoveAny(sVersionsDir(sGuid, sNormal), Path.Combine(sRemoved, "versions", sLocal(sNormal)));
                return true;
            }
        }

        /// <summary>Records of the files Remove took away (GetDeletedFiles lists them).</summary>
        public List<FileRecord> lstRemovedRecords(string sGuid)
        {
            lock (oLock)
            {
                List<FileRecord> lstRecords = new List<FileRecord>();
                string sMetaDir = Path.Combine(sArea(sGuid, "removed"), "meta");
                if (!Directory.Exists(sMetaDir))
                    return lstRecords;
                foreach (string sMeta in Directory.GetFiles(sMetaDir, "*.xml", SearchOption.AllDirectories))
                {
                    FileRecord oRecord = oLoadRecord(sMeta);
                    if (oRecord != null)
                        lstRecords.Add(oRecord);
                }
                return lstRecords.OrderBy(r => r.sNormal, StringComparer.Ordinal).ToList();
            }
        }

        /// <summary>Delete (purge): the file or folder, its versions and any removed copy are gone for good.</summary>
        public bool bDelete(string sGuid, string sRemotePath)
        {
            lock (oLock)
            {
                string sNormal = sResolve(sGuid, sRemotePath);
                if (sNormal == null)
                    return false;
                string sRemoved = sArea(sGuid, "removed");
                vDeleteAny(sFilePath(sGuid, sNormal));
                vDeleteAny(sMetaPath(sGuid, sNormal));
                vDeleteAny(Path.Combine(sArea(sGuid, "meta"), sLocal(sNormal)));
                vDeleteAny(sVersionsDir(sGuid, sNormal));
                vDeleteAny(Path.Combine(sRemoved, "files", sLocal(sNormal)));
                vDeleteAny(Path.Combine(sRemoved, "meta", sLocal(sNormal)) + ".xml");
                vDeleteAny(Path.Combine(sRemoved, "meta", sLocal(sNormal)));
                vDeleteAny(Path.Combine(sRemoved, "versions", sLocal(sNormal)));
                return true;
            }
        }

        /// <summary>The stored content of one version of a file (the current one or an older one; of the removed copy when bRemoved), or null.</summary>
        public string sVersionFile(string sGuid, FileRecord oRecord, int nVersion, bool bRemoved = false)
        {
            string sTop = bRemoved ? sArea(sGuid, "removed") : sMachineDir(sGuid);
            string sFile = nVersion == oRecord.nVersion ? Path.Combine(sTop, "files", sLocal(oRecord.sNormal))
                : Path.Combine(sTop, "versions", sLocal(oRecord.sNormal), nVersion.ToString());
            return File.Exists(sFile) ? sFile : null;
        }

        /// <summary>A stored file of the account's machines whose content hash is sFileHash, or null.</summary>
        public FileRecord oFindByContentHash(string sEmail, string sFileHash, out string sGuidFound)
        {
            lock (oLock)
            {
                sGuidFound = null;
                if (string.IsNullOrEmpty(sFileHash) || sFileHash == "0")
                    return null;
                foreach (Machine oMachine in lstMachinesOf(sEmail))
                {
                    FileRecord oRecord = lstAllRecords(oMachine.sGuid).FirstOrDefault(r => r.sHash == sFileHash);
                    if (oRecord != null)
                    {
                        sGuidFound = oMachine.sGuid;
                        return oRecord;
                    }
                }
                return null;
            }
        }

        public long lUsedSpace(string sGuid)
        {
            lock (oLock)
            {
                string sDir = sMachineDir(sGuid);
                if (!Directory.Exists(sDir))
                    return 0;
                long lTotal = 0;
                foreach (string sArea in new[] { "files", "versions", "removed", "thumbs", "data" })
                {
                    string sAreaDir = Path.Combine(sDir, sArea);
                    if (Directory.Exists(sAreaDir))
                        lTotal += Directory.GetFiles(sAreaDir, "*", SearchOption.AllDirectories).Sum(s => new FileInfo(s).Length);
                }
                return lTotal;
            }
        }

        public static string sFileTime(DateTime dtValue)
        {
            if (dtValue.Year < 1601)
                return "0";
            return dtValue.ToFileTimeUtc().ToString(CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
