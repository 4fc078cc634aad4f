// Stand-in for the online backup service: the MetaFunction actions (body <Root><Settings><Action>…</Settings></Root>),
// answered from the accounts, machine records and files of the store. Reply shapes: the parsers of the request
// classes in src/Dalvonia. Accounts are on a free, unpaid plan unless a test's own call sets another.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace DalvoniaServer
{
    public partial class OnlineServer
    {
        private const int nLogFlags = 16 | 32 | 64;
        private const int nMissingFilesFlag = 512;
        private const int nVerifyFlag = 4096;

        private static Dictionary<string, string> dicSettings(Request oRequest)
        {
            Dictionary<string, string> dicValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(oRequest.sBodyText());
            XmlNode xSettings = xDoc.SelectSingleNode("Root/Settings") ?? xDoc.DocumentElement;
            foreach (XmlNode xChild in xSettings.ChildNodes)
            {
                if (xChild is XmlElement && !dicValues.ContainsKey(xChild.Name))
                    dicValues[xChild.Name] = xChild.InnerText.Trim();
            }
            return dicValues;
        }

        private static string sValue(Dictionary<string, string> dicValues, string sName)
        {
            string sFound;
            return dicValues.TryGetValue(sName, out sFound) ? sFound : "";
        }

        private static string sAttr(object oValue)
        {
            return sXmlEscape(Convert.ToString(oValue, CultureInfo.InvariantCulture));
        }

        private string sOwnUrl(Request oRequest)
        {
            return oRequest.oContext.Request.Url.GetLeftPart(UriPartial.Path);
        }

        private Reply oMetaFunction(Request oRequest)
        {
            Dictionary<string, string> dicValues = dicSettings(oRequest);
            switch (oRequest.sAction)
            {
                case "SignupAndActivate":
                case "SignupAndActivateByToken":
                    return oSignupAndActivate(oRequest, dicValues);
                case "GetServerURLByIPAddress":
                    return oRegion(oRequest);
                case "GetUserServerURL":
                    oRequest.oAccount = oStore.oGetAccount(oRequest.H("Email") ?? "");
                    return oRequest.oAccount == null ? new Reply(nAuthenticationError, "Unknown account") : oRegion(oRequest);
                case "GetServerURLByAccountToken":
                    oRequest.oAccount = oStore.oGetAccountByToken(oRequest.H("AccountToken") ?? sValue(dicValues, "AccountToken"));
                    return oRequest.oAccount == null ? new Reply(nAuthenticationError, "Unknown account token") : oRegion(oRequest);
            }

            Reply oRefused = oCheckCredentials(oRequest);
            if (oRefused != null)
                return oRefused;
            ServerStore.Account oAccount = oRequest.oAccount;
            string sGuid = oRequest.H("MachineGUID") ?? sValue(dicValues, "GUID");

            switch (oRequest.sAction)
            {
                case "Activate":
                    return oActivate(oRequest, oAccount, sValue(dicValues, "GUID"), dicValues);
                case "ListMachines":
                case "ListMachinesWithToken":
                    if (dicValues.ContainsKey("AccountToken") && sValue(dicValues, "AccountToken") != oAccount.sAccountToken)
                        return new Reply(nAuthenticationError, "Wrong account token");
                    return new Reply(nSuccess, "").Text(sMachinesXml(oAccount));
            }

            ServerStore.Machine oMachine = oStore.oGetMachine(sGuid);
            if (oMachine == null || !string.Equals(oMachine.sEmail, oAccount.sEmail, StringComparison.OrdinalIgnoreCase))
                return new Reply(nMachineNotFound, "No machine " + sGuid + " on this account");
            if (oMachine.nStatus == ServerStore.nStatusDeleted)
                return new Reply(nMachineDeleted, "Machine deleted");
            oMachine.dtLastActivity = DateTime.UtcNow;

            switch (oRequest.sAction)
            {
                case "GetUserFlags":
                    oStore.vSaveMachine(oMachine);
                    return new Reply(nSuccess, "").Header("Flags", oMachine.nFlags.ToString(CultureInfo.InvariantCulture));
                case "GetMachinePolicy":
                    return new Reply(nSuccess, "").Text(string.IsNullOrEmpty(oMachine.sPolicyXml) ? "<Policy/>" : oMachine.sPolicyXml);
                case "GetUserInfo":
                case "GetUserMachinesInfo":
                    return new Reply(nSuccess, "").Text(sAccountXml(oAccount, oMachine));
                case "IsMachineAlive":
                case "AbortJob":
                case "AbortFiles":
                    oStore.vSaveMachine(oMachine);
                    return new Reply(nSuccess, "");
                case "UpdateBackupDate":
                    oMachine.dtLastBackup = DateTime.UtcNow;
                    oStore.vSaveMachine(oMachine);
                    return new Reply(nSuccess, "");
                case "ResetLogsFlags":
                    oMachine.nFlags &= ~nLogFlags;
                    oStore.vSaveMachine(oMachine);
                    return new Reply(nSuccess, "");
                case "CMF":
                    oMachine.nFlags &= ~nMissingFilesFlag;
                    oStore.vSaveMachine(oMachine);
                    return new Reply(nSuccess, "");
                case "FinishListingFiles":
                    oMachine.nFlags &= ~nVerifyFlag;
                    oStore.vSaveMachine(oMachine);
                    return new Reply(nSuccess, "");
                case "ArchiveMachine":
                    oMachine.nStatus = ServerStore.nStatusArchive;
                    oStore.vSaveMachine(oMachine);
                    return new Reply(nSuccess, "");
                case "SetMachineEncryption":
                    oMachine.sEncryptionPassword = sValue(dicValues, "EncryptionPassword");
                    oMachine.bCustomEncryption = string.Equals(sValue(dicValues, "IsCustomEncryption"), "True", StringComparison.OrdinalIgnoreCase);
                    oMachine.sEnableStream = sValue(dicValues, "EnableStream");
                    oStore.vSaveMachine(oMachine);
                    return new Reply(nSuccess, "");
                case "SendMachineStatistics":
                    foreach (KeyValuePair<string, string> oValue in dicValues)
                    {
                        if (oValue.Key != "Action" && oValue.Key != "GUID")
                            oMachine.dicStatistics[oValue.Key] = oValue.Value;
                    }
                    oStore.vSaveMachine(oMachine);
                    return new Reply(nSuccess, "");
                case "MigrateMachine":
                    return oMigrateMachine(oMachine, dicValues);
                case "ListFiles":
                    return oListFiles(sGuid, dicValues);
                case "ListFileVersions":
                    return oListFileVersions(sGuid, sValue(dicValues, "FILE_HASH"));
                case "LMF":
                    return oPagedFiles(oStore.lstAllRecords(sGuid, true), dicValues, r => "<File Path=\"" + sAttr(sRestorePath(r)) + "\"/>");
                case "ListAllFiles":
                    // IsColdStorage or not: the store keeps one copy of each file, which the cold-storage restore serves too
                    return oPagedFiles(oStore.lstAllRecords(sGuid), dicValues, r => "<File Path=\"" + sAttr(sRestorePath(r)) + "\" O_Size=\"" + r.lSize
                        + "\" M_date=\"" + r.lModificationDate + "\"/>");
                case "GetDeletedFiles":
                    return oGetDeletedFiles(sGuid);
                case "Download":
                case "DownloadRange":
                    return oDownloadListing(oRequest, sGuid, dicValues);
                case "DownloadMultipleCold":
                case "DownloadMultipleColdRange":
                    return oColdListing(oRequest, sGuid, dicValues);
                case "StartRestoreCold":
                    return oStartRestoreCold(dicValues);
                case "ListCompletedCold":
                    return oListCompletedCold(sGuid, dicValues);
                case "RemoteRestore":
                    return oRemoteRestore(sGuid, dicValues);
                default:
                    return new Reply(nInternalException, "Unknown action " + oRequest.sAction);
            }
        }

        private Reply oRegion(Request oRequest)
        {
            return new Reply(nSuccess, "").Text("<Region><ServerURL>" + sXmlEscape(sOwnUrl(oRequest)) + "</ServerURL><SourcID>0</SourcID></Region>");
        }

        /// <summary>Records (or re-activates) the machine on the account and answers the account, plan and machine figures.</summary>
        private Reply oActivate(Request oRequest, ServerStore.Account oAccount, string sGuid, Dictionary<string, string> dicValues)
        {
            if (string.IsNullOrEmpty(sGuid))
                return new Reply(nInternalException, "No machine GUID");
            ServerStore.Machine oMachine = oStore.oGetMachine(sGuid);
            if (oMachine != null && !string.Equals(oMachine.sEmail, oAccount.sEmail, StringComparison.OrdinalIgnoreCase))
                return new Reply(4004, "The machine belongs to another account");
            if (oMachine != null && oMachine.nStatus == ServerStore.nStatusDeleted)
                return new Reply(nMachineDeleted, "Machine deleted");
            if (oMachine == null)
            {
                oMachine = new ServerStore.Machine();
                oMachine.sGuid = sGuid;
                oMachine.sEmail = oAccount.sEmail;
                oMachine.sPolicyXml = sNewMachinePolicyXml;
            }
            foreach (KeyValuePair<string, string> oValue in dicValues)
            {
                if (oValue.Key != "Action" && oValue.Key != "Password" && oValue.Key != "AccountPassWord")
                    oMachine.dicFields[oValue.Key] = oValue.Value;
            }
            string sComputerName = sValue(dicValues, "ComputerName");
            if (sComputerName.Length == 0)
                sComputerName = sValue(dicValues, "MachineName");
            if (sComputerName.Length > 0)
                oMachine.sComputerName = sComputerName;
            oMachine.dtLastActivity = DateTime.UtcNow;
            oStore.vSaveMachine(oMachine);
            return new Reply(nSuccess, "").Text(sAccountXml(oAccount, oMachine));
        }

        private Reply oSignupAndActivate(Request oRequest, Dictionary<string, string> dicValues)
        {
            string sEmail = sValue(dicValues, "Email");
            if (sEmail.Length == 0)
                sEmail = sValue(dicValues, "AccountEmail");
            string sPassword = dicValues.ContainsKey("Password") ? sValue(dicValues, "Password") : sValue(dicValues, "AccountPassWord");
            if (sEmail.Length == 0)
                return new Reply(nInvalidPassword, "No e-mail");
            if (!oStore.bSetAccount(sEmail, sPassword, sValue(dicValues, "Name"), true))
                return new Reply(4004, "The e-mail " + sEmail + " is already registered");
            ServerStore.Account oAccount = oStore.oGetAccount(sEmail);
            oRequest.oAccount = oAccount;
            return oActivate(oRequest, oAccount, sValue(dicValues, "GUID"), dicValues);
        }

        private long lAccountUsedSpace(ServerStore.Account oAccount)
        {
            return oStore.lstMachinesOf(oAccount.sEmail).Sum(m => oStore.lUsedSpace(m.sGuid));
        }

        /// <summary>The &lt;root&gt; answer of Activate, SignupAndActivate and GetUserInfo.</summary>
        private string sAccountXml(ServerStore.Account oAccount, ServerStore.Machine oMachine)
        {
            long lAccountUsed = lAccountUsedSpace(oAccount);
            StringBuilder sbXml = new StringBuilder("<root>");
            sbXml.Append("<User><UsedSpace>").Append(lAccountUsed).Append("</UsedSpace><Capacity>").Append(oAccount.lCapacity)
                .Append("</Capacity><ColdUsedSpace>0</ColdUsedSpace><ColdCapacity>").Append(oAccount.lColdCapacity)
                .Append("</ColdCapacity><IsAdmin>true</IsAdmin><AllowNonLocalDrives>false</AllowNonLocalDrives>")
                .Append("<AllowCustomEncryption>true</AllowCustomEncryption></User>");
            sbXml.Append("<Plan><SubFreq>").Append(oAccount.nSubFreq).Append("</SubFreq><Type>").Append(oAccount.nPlanType)
                .Append("</Type><Capacity>").Append(oAccount.lCapacity).Append("</Capacity><ColdCapacity>").Append(oAccount.lColdCapacity)
                .Append("</ColdCapacity><IsPremium>").Append(oAccount.bIsPremium ? 1 : 0).Append("</IsPremium></Plan>");
            sbXml.Append("<Account><RegEndDate>").Append(ServerStore.sFileTime(oAccount.dtRegEnd)).Append("</RegEndDate><UsedSpace>")
                .Append(lAccountUsed).Append("</UsedSpace><ColdUsedSpace>0</ColdUsedSpace><OCR>0</OCR>")
                .Append("<UnCompressionExt><CompressedArchives/><Documents/><Audio/><Images/><Video/></UnCompressionExt></Account>");
            sbXml.Append("<Machines><Machine><UsedSpace>").Append(oStore.lUsedSpace(oMachine.sGuid))
                .Append("</UsedSpace><ColdUsedSpace>0</ColdUsedSpace><Capacity>-1</Capacity><ColdCapacity>-1</ColdCapacity>");
            if (!string.IsNullOrEmpty(oMachine.sPolicyXml))
                sbXml.Append(oMachine.sPolicyXml);
            sbXml.Append("</Machine></Machines></root>");
            return sbXml.ToString();
        }

        private string sMachinesXml(ServerStore.Account oAccount)
        {
            List<ServerStore.Machine> lstMachines = oStore.lstMachinesOf(oAccount.sEmail);
            StringBuilder sbXml = new StringBuilder("<Machines>");
            sbXml.Append("<Account PlanType=\"").Append(oAccount.nPlanType).Append("\" AccountColdCapacity=\"").Append(oAccount.lColdCapacity)
                .Append("\" UsedComputers=\"").Append(lstMachines.Count(m => m.nStatus == ServerStore.nStatusActive))
                .Append("\" ComputersCapacity=\"").Append(oAccount.nComputersCapacity).Append("\"/>");
            foreach (ServerStore.Machine oMachine in lstMachines)
            {
                string sDataArchive;
                string sDataUrl = oMachine.dicFields.TryGetValue("DataArchive", out sDataArchive) ? sUrl + "data/"
                    + Uri.EscapeDataString(ServerStore.sSafeGuid(oMachine.sGuid)) + "/" + string.Join("/", sDataArchive.Split('/').Select(Uri.EscapeDataString)) : "";
                string sMachineKey;
                if (!oMachine.dicFields.TryGetValue("MachineKey", out sMachineKey) || sMachineKey.Length == 0)
                    sMachineKey = "0";
                sbXml.Append("<Machine GUID=\"").Append(sAttr(oMachine.sGuid)).Append("\" Status=\"").Append(oMachine.nStatus)
                    .Append("\" ComputerName=\"").Append(sAttr(oMachine.sComputerName)).Append("\" UsedSpace=\"").Append(oStore.lUsedSpace(oMachine.sGuid))
                    .Append("\" ColdUsedSpace=\"0\" LastActivityDate=\"").Append(ServerStore.sFileTime(oMachine.dtLastActivity))
                    .Append("\" DataURL=\"").Append(sAttr(sDataUrl)).Append("\" MachineKey=\"").Append(sAttr(sMachineKey)).Append("\"/>");
            }
            sbXml.Append("</Machines>");
            return sbXml.ToString();
        }

        private Reply oMigrateMachine(ServerStore.Machine oMachine, Dictionary<string, string> dicValues)
        {
            string sNewGuid = sValue(dicValues, "NewGUID");
            if (sNewGuid.Length == 0)
                return new Reply(nInternalException, "No NewGUID");
            oStore.vSaveMachine(oMachine);
            if (!oStore.bMoveMachine(oMachine.sGuid, sNewGuid))
                return new Reply(4004, "Machine " + sNewGuid + " exists already");
            ServerStore.Machine oMoved = oStore.oGetMachine(sNewGuid);
            foreach (KeyValuePair<string, string> oValue in dicValues)
            {
                if (oValue.Key != "Action" && oValue.Key != "GUID" && oValue.Key != "NewGUID")
                    oMoved.dicFields[oValue.Key] = oValue.Value;
            }
            oStore.vSaveMachine(oMoved);
            return new Reply(nSuccess, "");
        }

        private static int nPageOf(Dictionary<string, string> dicValues, out int nLimit)
        {
            nLimit = (int)lParse(sValue(dicValues, "Limit"), 1000);
            if (nLimit <= 0)
                nLimit = 1000;
            return (int)Math.Max(0, lParse(sValue(dicValues, "Index")));
        }

        /// <summary>ListFiles, cold storage or not (the store keeps one copy of each file): the direct children of a folder of the store (Flag 1 = folder), a page of them.</summary>
        private Reply oListFiles(string sGuid, Dictionary<string, string> dicValues)
        {
            int nLimit;
            int nPage = nPageOf(dicValues, out nLimit);
            List<ServerStore.FolderEntry> lstEntries = oStore.lstListFolder(sGuid, sValue(dicValues, "Path"));
            StringBuilder sbXml = new StringBuilder();
            foreach (ServerStore.FolderEntry oEntry in lstEntries.Skip(nPage * nLimit).Take(nLimit))
            {
                long lLocalFileTime = oEntry.lModificationDate > 0 ? DateTime.FromFileTimeUtc(oEntry.lModificationDate).ToFileTime() : 0;
                sbXml.Append("<File Path=\"").Append(sAttr(oEntry.sName)).Append("\" Size=\"").Append(oEntry.lSize)
                    .Append("\" M_Date=\"").Append(lLocalFileTime).Append("\" Flag=\"").Append(oEntry.uFlags).Append("\"/>");
            }
            bool bMore = (long)(nPage + 1) * nLimit < lstEntries.Count;
            return new Reply(nSuccess, "").Text("<Files IsThereMore=\"" + (bMore ? "true" : "false") + "\">" + sbXml + "</Files>");
        }

        private Reply oPagedFiles(List<ServerStore.FileRecord> lstRecords, Dictionary<string, string> dicValues, Func<ServerStore.FileRecord, string> fnItem)
        {
            int nLimit;
            int nPage = nPageOf(dicValues, out nLimit);
            StringBuilder sbXml = new StringBuilder();
            foreach (ServerStore.FileRecord oRecord in lstRecords.Skip(nPage * nLimit).Take(nLimit))
                sbXml.Append(fnItem(oRecord));
            bool bMore = (long)(nPage + 1) * nLimit < lstRecords.Count;
            return new Reply(nSuccess, "").Text("<Files IsThereMore=\"" + (bMore ? "true" : "false") + "\">" + sbXml + "</Files>");
        }

        /// <summary>ListFileVersions: the file whose path hashes (as the client hashes it) to FILE_HASH, every version.</summary>
        private Reply oListFileVersions(string sGuid, string sFileHash)
        {
            ServerStore.FileRecord oRecord = oStore.lstAllRecords(sGuid)
                .FirstOrDefault(r => PathHash.setPathHashes(r.sPath, r.sNormal).Contains(sFileHash));
            if (oRecord == null)
                return new Reply(nFileNotFoundRemotely, "No stored file has the hash " + sFileHash);
            StringBuilder sbXml = new StringBuilder("<Versions>");
            foreach (ServerStore.FileVersion oVersion in oRecord.lstOlderVersions.OrderBy(v => v.nNumber))
                sbXml.Append(sVersionXml(oVersion.lSize, oVersion.nNumber, oVersion.lModificationDate));
            sbXml.Append(sVersionXml(oRecord.lSize, oRecord.nVersion, oRecord.lModificationDate));
            sbXml.Append("</Versions>");
            return new Reply(nSuccess, "").Text(sbXml.ToString());
        }

        private static string sVersionXml(long lSize, int nNumber, long lModificationDate)
        {
            long lLocalFileTime = lModificationDate > 0 ? DateTime.FromFileTimeUtc(lModificationDate).ToFileTime() : 0;
            return "<Version Size=\"" + lSize + "\" V_Number=\"" + nNumber + "\" M_Date=\"" + lLocalFileTime + "\"/>";
        }

        /// <summary>GetDeletedFiles: the files taken away by Remove.</summary>
        private Reply oGetDeletedFiles(string sGuid)
        {
            StringBuilder sbXml = new StringBuilder("<Files>");
            foreach (ServerStore.FileRecord oRecord in oStore.lstRemovedRecords(sGuid))
                sbXml.Append("<File Path=\"").Append(sAttr(oRecord.sPath)).Append("\"/>");
            sbXml.Append("</Files>");
            return new Reply(nSuccess, "").Text(sbXml.ToString());
        }

        #region test calls

        /// <summary>Sets another plan for an account (accounts start on a free, unpaid plan).</summary>
        public void vSetPlan(string sEmail, int nPlanType, long lCapacity, bool bIsPremium, int nComputersCapacity = 1)
        {
            oStore.vSetPlan(sEmail, nPlanType, lCapacity, bIsPremium, nComputersCapacity);
        }

        /// <summary>Sets the user flags GetUserFlags answers for a machine (UserFlags bits).</summary>
        public void vSetMachineFlags(string sGuid, int nFlags)
        {
            ServerStore.Machine oMachine = oStore.oGetMachine(sGuid);
            oMachine.nFlags = nFlags;
            oStore.vSaveMachine(oMachine);
        }

        /// <summary>Stores a group policy (&lt;Policy&gt;…&lt;/Policy&gt;) for a machine; null removes it.</summary>
        public void vSetMachinePolicy(string sGuid, string sPolicyXml)
        {
            ServerStore.Machine oMachine = oStore.oGetMachine(sGuid);
            oMachine.sPolicyXml = sPolicyXml;
            oStore.vSaveMachine(oMachine);
        }

        #endregion
    }
}
