// Stand-in for the online backup service: the transfer operations (chunked, compressed and multi-file upload,
// single and multi-file download, Delete, Remove, Rename, the dedup and new-folder checks, the SOAP file list).
// Wire forms: src/Timeline/Online/XSPManager*.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;

namespace DalvoniaServer
{
    public partial class OnlineServer
    {
        private static string sFromBase64(string sValue)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(sValue ?? ""));
        }

        private static long lParse(string sValue, long lDefault = 0)
        {
            long lValue;
            return long.TryParse(sValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out lValue) ? lValue : lDefault;
        }

        private static ulong uParse(string sValue)
        {
            ulong uValue;
            return ulong.TryParse(sValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out uValue) ? uValue : 0;
        }

        /// <summary>The value of a child element or attribute of that name (any case), or null.</summary>
        private static string sField(XmlElement xElement, params string[] arrNames)
        {
            foreach (string sName in arrNames)
            {
                foreach (XmlAttribute xAttribute in xElement.Attributes)
                {
                    if (string.Equals(xAttribute.LocalName, sName, StringComparison.OrdinalIgnoreCase))
                        return xAttribute.Value;
                }
                foreach (XmlNode xChild in xElement.ChildNodes)
                {
                    if (xChild is XmlElement && string.Equals(xChild.LocalName, sName, StringComparison.OrdinalIgnoreCase))
                        return xChild.InnerText;
                }
            }
            return null;
        }

        private static List<XmlElement> lstFileElements(string sXml)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(sXml);
            return xDoc.GetElementsByTagName("File").Cast<XmlElement>().ToList();
        }

        private static string sXmlEscape(string sValue)
        {
            return SecurityElement.Escape(sValue ?? "");
        }

        /// <summary>The area of the store an upload action writes to.</summary>
        private static string sUploadArea(string sAction)
        {
            return sAction == "PutData" ? "data" : (sAction == "SendLogs" ? "logs" : "files");
        }

        /// <summary>
        /// PutChunkedFile, PutCSEFile, PutData, SendLogs: one chunk per request, kept under its number
        /// (chunkOffset / ChunkSize). The chunk marked isLast completes the file: the chunks are joined in order, a
        /// compressed upload (FileFlags bit 0x2, not an archive) is unzipped, and the result is stored.
        /// </summary>
        private Reply oPutChunk(Request oRequest)
        {
            string sGuid = oRequest.sMachineGuid();
            string sDestination = sFromBase64(oRequest.H("fileName"));
            long lOffset = lParse(oRequest.H("chunkOffset"));
            long lChunkSize = lParse(oRequest.H("ChunkSize"));
            long lChunkNumber = lChunkSize > 0 ? lOffset / lChunkSize : lOffset;
            string sArea = sUploadArea(oRequest.sAction);
            oStore.vWriteChunk(sGuid, sArea, sDestination, lChunkNumber, oRequest.arrBody);
            if (!string.Equals(oRequest.H("isLast"), "True", StringComparison.OrdinalIgnoreCase))
                return new Reply(nSuccess, "");

            string sJoined = oStore.sJoinChunks(sGuid, sArea, sDestination);
            ulong uFlags = uParse(oRequest.H("FileFlags"));
            if (sArea == "files" && (uFlags & uFlagCompressed) != 0 && new FileInfo(sJoined).Length > 0)
            {
                string sPlain = sUnzipFirstEntry(sJoined);
                File.Delete(sJoined);
                if (sPlain == null)
                    return new Reply(4022, "The compressed upload is not a readable zip archive");
                sJoined = sPlain;
            }

            if (sArea == "data")
            {
                oStore.sStoreSide(oStore.sDataDir(sGuid), sDestination, sJoined);
                string sMachineKey = oRequest.H("MachineKey");
                ServerStore.Machine oMachine = oStore.oGetMachine(sGuid);
                if (oMachine != null)
                {
                    oMachine.dicFields["DataArchive"] = ServerStore.sNormalize(sDestination);
                    if (!string.IsNullOrEmpty(sMachineKey))
                        oMachine.dicFields["MachineKey"] = sMachineKey;
                    oStore.vSaveMachine(oMachine);
                }
                return new Reply(nSuccess, "");
            }
            if (sArea == "logs")
            {
                string sName = oRequest.H("Name");
                oStore.sStoreSide(oStore.sLogsDir(oRequest.sEmail), string.IsNullOrEmpty(sName) ? sDestination : sName, sJoined);
                return new Reply(nSuccess, "");
            }

            ServerStore.FileRecord oRecord = new ServerStore.FileRecord();
            oRecord.lSize = new FileInfo(sJoined).Length;
            oRecord.lCompressedSize = lParse(oRequest.H("fileCompressedSize"));
            oRecord.lUnCompressedSize = lParse(oRequest.H("fileUnCompressedSize"));
            oRecord.sHash = oRequest.H("FileHash") ?? "";
            oRecord.uFlags = uFlags;
            oRecord.uAttributes = (uint)lParse(oRequest.H("FileAttributes"));
            oRecord.lModificationDate = lParse(oRequest.H("ModificationDate"));
            oRecord.lCreationDate = lParse(oRequest.H("CreationDate"));
            oRecord.lCost = lParse(oRequest.H("fileCost"));
            foreach (string sName in new[] { "Action", "fileGUID", "SmallThumbHash", "LargeThumbHash", "IsThumbnail", "isSystemFile",
                "DriveType", "CSEGUID", "OCRLanguage", "OCRPageCount", "FailedES" })
            {
                if (oRequest.H(sName) != null)
                    oRecord.dicHeaders[sName] = oRequest.H(sName);
            }
            oStore.oCommit(sGuid, sDestination, sJoined, oRecord);
            return new Reply(nSuccess, "");
        }

        /// <summary>The content of the first entry of a zip archive, in a temporary file beside it; null if unreadable.</summary>
        private static string sUnzipFirstEntry(string sZipFile)
        {
            try
            {
                string sPlain = sZipFile + ".plain";
                using (FileStream oZip = new FileStream(sZipFile, FileMode.Open, FileAccess.Read))
                using (ZipArchive oArchive = new ZipArchive(oZip, ZipArchiveMode.Read))
                {
                    ZipArchiveEntry oEntry = oArchive.Entries.FirstOrDefault(e => !e.FullName.EndsWith("/"));
                    if (oEntry == null)
                        return null;
                    using (Stream oIn = oEntry.Open())
                    using (FileStream oOut = new FileStream(sPlain, FileMode.Create, FileAccess.Write))
                    {
                        oIn.CopyTo(oOut);
                    }
                }
                return sPlain;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// PutFullFiles and UploadThumbs: the body is the files XML (FilesXMLLength bytes) followed by the bytes of every
        /// file; each File gives its Destination, fileSize and offset in that tail. Answers one code per file.
        /// </summary>
        private Reply oPutFullFiles(Request oRequest)
        {
            string sGuid = oRequest.sMachineGuid();
            int nXmlLength = (int)lParse(oRequest.H("FilesXMLLength"));
            if (nXmlLength <= 0 || nXmlLength > oRequest.arrBody.Length)
                return new Reply(nInternalException, "FilesXMLLength does not fit the body");
            string sXml = Encoding.UTF8.GetString(oRequest.arrBody, 0, nXmlLength);
            long lDataLength = oRequest.arrBody.Length - nXmlLength;
            bool bThumbs = oRequest.sAction == "UploadThumbs";
            StringBuilder sbReply = new StringBuilder("<Files>");
            long lRunningOffset = 0;
            foreach (XmlElement xFile in lstFileElements(sXml))
            {
                string sDestination = sField(xFile, "Destination", "fileDestination", "DestinationPath") ?? "";
                long lSize = lParse(sField(xFile, "fileSize", "Size"));
                long lOffset = lParse(sField(xFile, "offset", "Offset"), lRunningOffset);
                lRunningOffset = lOffset + lSize;
                int nCode = nSuccess;
                if (sDestination.Length == 0 || lOffset < 0 || lOffset + lSize > lDataLength)
                {
                    nCode = nIOError;
                }
                else
                {
                    byte[] arrData = new byte[lSize];
                    Array.Copy(oRequest.arrBody, nXmlLength + lOffset, arrData, 0, lSize);
                    string sTemp = oStore.sWriteTemp(sGuid, arrData);
                    if (bThumbs)
                    {
                        // A photo's small and large thumbs (FileFlags 0x100, 0x200) are kept apart, each with its hash.
                        bool bSmall = (uParse(sField(xFile, "FileFlags")) & 0x100) != 0;
                        string sThumb = oStore.sStoreSide(oStore.sThumbsDir(sGuid), sDestination + (bSmall ? ".small" : ".large"), sTemp);
                        File.WriteAllText(sThumb + ".hash", sField(xFile, "FileHash") ?? "");
                    }
                    else
                    {
                        ServerStore.FileRecord oRecord = new ServerStore.FileRecord();
                        oRecord.lSize = lSize;
                        oRecord.sHash = sField(xFile, "FileHash", "fileHash") ?? "";
                        oRecord.uFlags = uParse(sField(xFile, "FileFlags", "nFileFlags"));
                        oRecord.uAttributes = (uint)lParse(sField(xFile, "FileAttributes"));
                        oRecord.lModificationDate = lParse(sField(xFile, "ModificationDate", "lModificationDate"));
                        oRecord.lCreationDate = lParse(sField(xFile, "CreationDate", "lCreationDate"));
                        oRecord.lCost = lParse(sField(xFile, "fileCost", "FileCost"));
                        oRecord.lCompressedSize = lParse(sField(xFile, "fileCompressedSize"));
                        oRecord.lUnCompressedSize = lParse(sField(xFile, "fileUnCompressedSize"));
                        oRecord.dicHeaders["Action"] = oRequest.sAction;
                        oStore.oCommit(sGuid, sDestination, sTemp, oRecord);
                    }
                }
                sbReply.Append("<File>").Append(nCode).Append("</File>");
            }
            sbReply.Append("</Files>");
            return new Reply(nSuccess, "").Text(sbReply.ToString());
        }

        /// <summary>GetChunkOfFile: header fileSize (the whole stored size) and the bytes from chunkOffset on, at most chunkSize.</summary>
        private Reply oGetChunkOfFile(Request oRequest)
        {
            string sSource = sFromBase64(oRequest.H("fileName"));
            string sFile = oStore.sGetStoredFile(oRequest.sMachineGuid(), sSource);
            if (sFile == null)
                return new Reply(nIOError, "File not found: " + sSource);
            byte[] arrAll = File.ReadAllBytes(sFile);
            long lOffset = Math.Max(0, lParse(oRequest.H("chunkOffset")));
            long lChunkSize = lParse(oRequest.H("chunkSize"), int.MaxValue);
            long lCount = Math.Max(0, Math.Min(lChunkSize, arrAll.Length - lOffset));
            Reply oReply = new Reply(nSuccess, "").Header("fileSize", arrAll.Length.ToString(CultureInfo.InvariantCulture));
            oReply.arrBody = new byte[lCount];
            if (lCount > 0)
                Array.Copy(arrAll, lOffset, oReply.arrBody, 0, lCount);
            oReply.sContentType = "application/octet-stream";
            return oReply;
        }

        /// <summary>
        /// DownloadMultipleFile: answers the list XML on one line, then "\n\n", then the bytes of every file found, with
        /// each file's fileSize, offset (from the first data byte) and errorCode, in request order.
        /// </summary>
        private Reply oDownloadMultipleFile(Request oRequest)
        {
            string sGuid = oRequest.sMachineGuid();
            StringBuilder sbXml = new StringBuilder("<Files>");
            MemoryStream oData = new MemoryStream();
            foreach (XmlElement xFile in lstFileElements(oRequest.sBodyText()))
            {
                string sSource = XmlConvert.DecodeName(sField(xFile, "Source") ?? "");
                string sDestination = XmlConvert.DecodeName(sField(xFile, "Destination") ?? "");
                string sFile = oStore.sGetStoredFile(sGuid, sSource);
                long lOffset = oData.Length;
                long lSize = 0;
                int nCode = nIOError;
                if (sFile != null)
                {
                    byte[] arrFile = File.ReadAllBytes(sFile);
                    oData.Write(arrFile, 0, arrFile.Length);
                    lSize = arrFile.Length;
                    nCode = nSuccess;
                }
                sbXml.Append("<File><fileDestination>").Append(sXmlEscape(sDestination)).Append("</fileDestination><fileSize>")
                    .Append(lSize).Append("</fileSize><offset>").Append(lOffset).Append("</offset><errorCode>")
                    .Append(nCode).Append("</errorCode></File>");
            }
            sbXml.Append("</Files>");
            byte[] arrXml = Encoding.UTF8.GetBytes(sbXml.ToString().Replace("\n", "&#10;"));
            Reply oReply = new Reply(nSuccess, "");
            oReply.arrBody = arrXml.Concat(new byte[] { 10, 10 }).Concat(oData.ToArray()).ToArray();
            oReply.sContentType = "application/octet-stream";
            return oReply;
        }

        /// <summary>Runs fnOperation on each path of a &lt;Files&gt;&lt;File&gt;path&lt;/File&gt;… body; IO error if any is not stored.</summary>
        private Reply oEachPath(Request oRequest, Func<string, XmlElement, bool> fnOperation)
        {
            List<string> lstMissing = new List<string>();
            foreach (XmlElement xFile in lstFileElements(oRequest.sBodyText()))
            {
                string sPath = xFile.InnerText.Trim();
                if (!fnOperation(sPath, xFile))
                    lstMissing.Add(sField(xFile, "Path") ?? sPath);
            }
            if (lstMissing.Count > 0)
                return new Reply(nIOError, "Not in the store: " + string.Join(", ", lstMissing));
            return new Reply(nSuccess, "");
        }

        private Reply oDelete(Request oRequest)
        {
            string sGuid = oRequest.sMachineGuid();
            return oEachPath(oRequest, (sPath, xFile) => oStore.bDelete(sGuid, sPath));
        }

        private Reply oRemove(Request oRequest)
        {
            string sGuid = oRequest.sMachineGuid();
            return oEachPath(oRequest, (sPath, xFile) => oStore.bRemove(sGuid, sPath));
        }

        private Reply oRename(Request oRequest)
        {
            string sGuid = oRequest.sMachineGuid();
            return oEachPath(oRequest, (sPath, xFile) => oStore.bRename(sGuid, sField(xFile, "Path") ?? "", sField(xFile, "NewPath") ?? ""));
        }

        private static string sFileId(string sGuid, ServerStore.FileRecord oRecord)
        {
            return PathHash.Murmur(ServerStore.sSafeGuid(sGuid) + "/" + oRecord.sNormal, false).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// CheckDeDuplication: for each file, a stored file of the account with the same FileHash makes it a duplicate
        /// (ERR_DEDUP_FOUND, with that file's id); its content is then stored at the file's destination too. Else 0.
        /// </summary>
        private Reply oDeDuplicationCheck(Request oRequest)
        {
            string sGuid = oRequest.sMachineGuid();
            StringBuilder sbReply = new StringBuilder("<Files>");
            foreach (XmlElement xFile in lstFileElements(oRequest.sBodyText()))
            {
                string sHash = sField(xFile, "FileHash") ?? "";
                string sDestination = sField(xFile, "Destination") ?? "";
                string sFoundGuid;
                ServerStore.FileRecord oFound = oStore.oFindByContentHash(oRequest.sEmail, sHash, out sFoundGuid);
                if (oFound == null)
                {
                    sbReply.Append("<File ErrorCode=\"").Append(nSuccess).Append("\" FileID=\"\"/>");
                    continue;
                }
                if (sDestination.Length > 0 && !(sFoundGuid == sGuid && oFound.sNormal == ServerStore.sNormalize(sDestination)))
                {
                    string sTemp = oStore.sWriteTemp(sGuid, File.ReadAllBytes(oStore.sGetStoredFile(sFoundGuid, oFound.sNormal)));
                    ServerStore.FileRecord oCopy = new ServerStore.FileRecord();
                    oCopy.lSize = oFound.lSize;
                    oCopy.sHash = oFound.sHash;
                    oCopy.uFlags = oFound.uFlags;
                    oCopy.lModificationDate = oFound.lModificationDate;
                    oCopy.lCreationDate = oFound.lCreationDate;
                    oCopy.dicHeaders["Action"] = "CheckDeDuplication";
                    oStore.oCommit(sGuid, sDestination, sTemp, oCopy);
                }
                sbReply.Append("<File ErrorCode=\"").Append(nDedupFound).Append("\" FileID=\"")
                    .Append(sFileId(sFoundGuid, oFound)).Append("\"/>");
            }
            sbReply.Append("</Files>");
            return new Reply(nSuccess, "").Text(sbReply.ToString());
        }

        /// <summary>
        /// NewFolder: makes each folder (Destination, else Source) in the machine's store; code 0 for a folder it
        /// makes, the dedup-found code for one it already holds (the client takes that folder as done).
        /// </summary>
        private Reply oNewFolder(Request oRequest)
        {
            string sGuid = oRequest.sMachineGuid();
            StringBuilder sbReply = new StringBuilder("<Files>");
            foreach (XmlElement xFile in lstFileElements(oRequest.sBodyText()))
            {
                string sFolder = sField(xFile, "Destination");
                if (string.IsNullOrEmpty(sFolder))
                    sFolder = sField(xFile, "Source") ?? "";
                int nCode = nIOError;
                if (ServerStore.sNormalize(sFolder).Length > 0 && oStore.sGetStoredFile(sGuid, sFolder) == null)
                {
                    nCode = oStore.bFolderExists(sGuid, sFolder) ? nDedupFound : nSuccess;
                    oStore.vMakeFolder(sGuid, sFolder);
                }
                sbReply.Append("<File ErrorCode=\"").Append(nCode).Append("\" FileID=\"\"/>");
            }
            sbReply.Append("</Files>");
            return new Reply(nSuccess, "").Text(sbReply.ToString());
        }

        /// <summary>
        /// GetUserListFiles (SOAP 1.1, namespace DorteDor): the credentials come in the body. Answers one
        /// "path|size" string item per stored file under the path (all levels when includeSub is true).
        /// </summary>
        private Reply oGetUserListFiles(Request oRequest)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(oRequest.sBodyText());
            Func<string, string> fnValue = sName =>
            {
                XmlNodeList lstNodes = xDoc.GetElementsByTagName(sName, "DorteDor");
                return lstNodes.Count > 0 ? lstNodes[0].InnerText : "";
            };
            StringBuilder sbItems = new StringBuilder();
            int nCode = nSuccess;
            string sMessage = "";
            string sTimeStamp = fnValue("timeStamp");
            DateTime dtClient;
            ServerStore.Account oAccount = oStore.oGetAccount(fnValue("userName"));
            if (bParseTimeStamp(sTimeStamp, out dtClient) && Math.Abs((dtNow() - dtClient).TotalSeconds) > nAllowedClockSkewSeconds)
            {
                nCode = nInvalidTimestamp;
                sMessage = "Invalid time stamp";
            }
            else if (oAccount == null || fnValue("passWord") != PathHash.SH1(oAccount.sEmail, oAccount.sPassword, sTimeStamp))
            {
                nCode = nAuthenticationError;
                sMessage = "Authentication failed";
            }
            else
            {
                string sFolder = ServerStore.sNormalize(fnValue("path"));
                bool bAll = string.Equals(fnValue("includeSub"), "true", StringComparison.OrdinalIgnoreCase);
                foreach (ServerStore.FileRecord oRecord in oStore.lstAllRecords(fnValue("GUID")))
                {
                    if (sFolder.Length > 0 && !oRecord.sNormal.StartsWith(sFolder + "/"))
                        continue;
                    string sTail = sFolder.Length > 0 ? oRecord.sNormal.Substring(sFolder.Length + 1) : oRecord.sNormal;
                    if (!bAll && sTail.Contains("/"))
                        continue;
                    sbItems.Append("<anyType xsi:type=\"xsd:string\">").Append(sXmlEscape(oRecord.sPath + "|" + oRecord.lSize)).Append("</anyType>");
                }
            }
            string sEnvelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">"
                + "<soap:Body><GetUserListFilesResponse xmlns=\"DorteDor\"><GetUserListFilesResult>" + sbItems
                + "</GetUserListFilesResult></GetUserListFilesResponse></soap:Body></soap:Envelope>";
            return new Reply(nCode, sMessage).Text(sEnvelope);
        }
    }
}
