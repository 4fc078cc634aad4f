/*
 * Uploads one backup file to the server as a series of compressed chunks, compressing while it
 * reads and resuming from saved state when the saved hash matches. UploadCompressdOntheFlyChunkes
 * reads the source in chunkSize pieces and feeds each to an OntheflyZipStreamClass. Whenever the
 * compressed output reaches or passes chunkSize, it cuts off one chunk, sends it with
 * oUploadCompressedStream and carries any overflow into the next chunk. Each server result goes to
 * bParseResult, which returns true only when a non-final chunk succeeded; every other result is
 * reported and ends the file. The counter chunkNum is compared with a resume offset, so chunks
 * below it are counted but not sent. UploadMultiFiles is a separate batch entry point that hands
 * off to SendFullFilesThread.
 */
using System;
using System.IO;
using System.Xml;
using System.Timers;
using System.Diagnostics;
using Ionic.Zip;
using JalteTra;
using Timeline.Online.Classes;

namespace Timeline.Online
{
    public partial class XSPManager : XspHandler 
    {
        /// <summary>
        /// Outcomes are reported through UploadCompleteInner, ErrorOccurredInner or bParseResult
        /// rather than a return value; chunks are numbered from 0 by chunkNum, and tries and
        /// bufferSize are only passed through to oUploadCompressedStream.
        /// </summary>
        private void UploadCompressdOntheFlyChunkes(string serverName, string userName, string password, 
            string machineName, string GUID, int chunkSize, int bufferSize, OnlineHandlerBase.GSFile gsFile, int tries,
            string sMachineID, string sUserID)
        {
            _logger.LogToFile("     XspManager UploadCompressdOntheFlyChunkes ... FileName : " + gsFile.sBackupFileSource, LogActionStatus.StatusInfo, LogActionType.ActionStart);
            _logger.LogToFile("     XspManager UploadCompressdOntheFlyChunkes URI: " + serverName, LogActionStatus.StatusError, LogActionType.ActionStart);

            System.Diagnostics.Debug.Print("\n\n* UploadCompressdOntheFlyChunkes ===> Uploading file (OTF) compression {0} to {1}: ", gsFile.sBackupFileSource, serverName);
            // For thumbnails the read path becomes fileSource, so the FileStream opened below
            // reads that path instead.
            gsFile.sBackupFileSource = gsFile.IsThumbnail ? gsFile.fileSource : gsFile.sBackupFileSource;

            // Bit value 2 in nFileFlags selects whether the file is compressed before upload.
            bool bCompress = Convert.ToBoolean(gsFile.nFileFlags & UsingZipFlag);
            // This one instance holds the compressor and its output stream
            // oCompressedOutputStream, which every branch below measures against chunkSize; the
            // finally block clears it.
            OntheflyZipStreamClass OntheflyZipStream = new OntheflyZipStreamClass(bCompress, gsFile.FileName);
            

            // Placeholder that oReadRemaingFromDisk replaces through its out parameter on the next
            // line.
            CompressedFileInfo oCompressedFileInfo = new CompressedFileInfo("", 0, 0, 0,"");

            // oCompressedFileInfo receives the saved hash and the chunk offset that decide below
            // which chunks can be skipped.
            MemoryStream remainingCompressedStream = OntheflyZipStream.oReadRemaingFromDisk(gsFile.fileSource, out oCompressedFileInfo);

            XmlDocument xmlDoc = new XmlDocument();

            string sSourceFileHash = string.Empty;
            try
            {
                // The hash recorded in the file's .gsxml in the backup cache directory is what the
                // saved state is checked against; any load or lookup failure leaves "Not Found"
                // instead.
                xmlDoc.Load(Path.Combine(Dalvonia.Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory, gsFile.fileSource + ".gsxml"));
                sSourceFileHash = xmlDoc.SelectSingleNode("OnlineApi/GSXml/FileHash").InnerText;
            }
            catch (Exception)
            {
                sSourceFileHash = "Not Found";
            }

            long sourceFileModificationTime = 0; 
            try
            {
                // Last write time of sCallBackPath as a UTC file time; a missing file or any other
                // error gives 0.
                sourceFileModificationTime = (new FileInfo(gsFile.sCallBackPath).LastWriteTimeUtc).ToFileTimeUtc();
            }
            catch (Exception)
            {
                sourceFileModificationTime = 0;
            }


            // A source whose time differs from the one it was queued with, including one whose
            // time could not be read, is abandoned with FailedToLoadGSXmlFile before any chunk is
            // sent.
            if (sourceFileModificationTime != gsFile.lModificationDate)
            {
                System.Diagnostics.Debug.Print("\n\n* UploadCompressdOntheFlyChunkes ===> Uploading file (OTF) compression {0}. Report ERROR, ORiginal File Modification Date != this file's mod date!!", gsFile.sBackupFileSource);
                UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.FailedToLoadGSXmlFile);
                return;
            }

            // A hash mismatch sets the offset to 0, which makes every send test below pass. On a
            // match the offset steps back by one, so with a saved 5 the >= tests upload from chunk
            // 4 onward.
            if (oCompressedFileInfo._sFileHash != sSourceFileHash)
                oCompressedFileInfo._nCompressedChunckOffset = 0;
            else
                oCompressedFileInfo._nCompressedChunckOffset--;

            try
            {
                // fileStreamPosition counts source reads, not uploaded chunks; chunkNum counts
                // chunks sent or skipped, and the two drift apart as compression shrinks the data.
                long fileStreamPosition = 0;    
                int cur_read_size = 0;          
                long total_bytes_read_from_file = 0; 
                bool bLastBytesRead = false;    
                string sServerName_withID = string.Empty; 
                int chunkNum = 0;               
                byte[] readBuffer;

                // FileShare.None keeps other handles off the file while it is read; the using
                // block disposes it on every return path inside it.
                using (FileStream fileToBackup = new FileStream(gsFile.sBackupFileSource, FileMode.Open, FileAccess.Read, FileShare.None, chunkSize, FileOptions.SequentialScan))
                {
                    // True here only for an empty file, which is handled just below.
                    bLastBytesRead = (total_bytes_read_from_file == fileToBackup.Length) ? true : false;

                    // Number of source reads, e.g. 2500 bytes with chunkSize 1000 gives ceil(2.5)
                    // = 3.
                    long totalChunkCount = (long)Math.Ceiling((double)fileToBackup.Length / chunkSize);
                    MemoryStream szipstream_cur = new MemoryStream();

                    // An empty file is sent as one empty final chunk 0. Because the last flag is
                    // true, bParseResult returns false for every code, so this path always closes
                    // the file and returns.
                    if (fileToBackup.Length == 0)
                    {
                        var oErrorInfo = oUploadCompressedStream(new MemoryStream(), new Uri(serverName),
                            serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, machineName, sUserID, chunkNum, "", true, fileToBackup.Length,false);
                        chunkNum++;

                        if (!bParseResult(oErrorInfo, true, OntheflyZipStream, fileToBackup))
                        {
                            Debug.Print("-- Error in  UploadCompressdOntheFlyChunkes 1 ({0} ==> {1})", oErrorInfo.enumErrorCode, oErrorInfo.sErrorMessage);
                            try
                            {
                                fileToBackup.Close();
                            }
                            catch (Exception) { }
                            return;
                        }
                    }

                    _logger.LogToFile_DEBUG("Begin compressing file: " + gsFile.sBackupFileSource);
                    _logger.LogToFile_DEBUG("Starting from part: " + fileStreamPosition);
                    _logger.LogToFile_DEBUG("Number of parts: " + totalChunkCount);
                    _logger.LogToFile_DEBUG("Chunk size: " + chunkSize);
                    Debug.Print("UploadCompressdOntheFlyChunkes ==> file Stream of file {0}  chunks (count: {1}) has been opened for reading...", gsFile.sBackupFileSource, totalChunkCount);

                    // One pass per source read. Because bLastBytesRead stays true after the final
                    // read, the loop then continues until the last-chunk branch breaks out. With
                    // 2500 bytes and chunkSize 1000, passes 0 to 2 read 1000, 1000 and 500 bytes,
                    // and pass 3 runs only because of bLastBytesRead.
                    for (; fileStreamPosition < totalChunkCount || bLastBytesRead;
                         fileStreamPosition++)
                    {
                        _logger.LogToFile_DEBUG("begin processing part/chunk: " + fileStreamPosition);

                        // Final chunk: the whole source is compressed and at most chunkSize
                        // compressed bytes are pending. When more are pending, the branches
                        // further down first cut off full chunks, and a later pass reaches this
                        // branch.
                        if (bLastBytesRead == true && OntheflyZipStream.oCompressedOutputStream.Position <= chunkSize)
                        {
                            Debug.Print("** UploadCompressdOntheFlyChunkes ==> Start Handling LAST chunk # {0} / {1} for file {2} ..", fileStreamPosition, totalChunkCount, gsFile.sBackupFileSource);
                            MemoryStream zipped_lstChnk_cur = new MemoryStream();
                            // latestSliced receives the pending compressed bytes before the
                            // compressor is closed.
                            var latestSliced = oSplitCompressedStream(OntheflyZipStream.oCompressedOutputStream, out zipped_lstChnk_cur, chunkSize);

                            OntheflyZipStream.oCompressedOutputStream.Seek(0, SeekOrigin.End);
                            // Position before closing; bytes written past it by
                            // vCloseCompressedStream are the ones still to be added to the final
                            // chunk.
                            long prevPosition = OntheflyZipStream.oCompressedOutputStream.Position;
                            _logger.LogToFile_DEBUG("compressed stream position reset: " + prevPosition);
                            OntheflyZipStream.oCompressedOutputStream.SetLength((long)chunkNum * chunkSize + latestSliced.Length);
                            // After vCloseCompressedStream the length is trimmed to the new
                            // position, and vCopyStream appends the bytes from prevPosition on to
                            // latestSliced.
                            OntheflyZipStream.vCloseCompressedStream();
                            OntheflyZipStream.oCompressedOutputStream.SetLength(OntheflyZipStream.oCompressedOutputStream.Position);
                            OntheflyZipStream.oCompressedOutputStream.Seek(0, SeekOrigin.Begin);
                            OntheflyZipStream.oCompressedOutputStream.Seek(prevPosition, SeekOrigin.Begin);
                            vCopyStream(OntheflyZipStream.oCompressedOutputStream, ref latestSliced, true);
                            
                            // The added closing bytes can push the final piece past chunkSize; it
                            // is then split and sent as two chunks: a full non-final one, then the
                            // remainder as final.
                            if (latestSliced.Position > chunkSize)
                            {
                                Debug.Print("\t\t UploadCompressdOntheFlyChunkes ==> chunk # {0} compressed became larger than chunkSize , SPLIT ...", fileStreamPosition);
                                MemoryStream secondParttocurEnc = new MemoryStream();
                                var secondPart = oSplitCompressedStream(latestSliced, out secondParttocurEnc, chunkSize);
                                XSPManager.ErrorInfo oErrorInfoResult2 = null;
                                // Below the resume offset the piece is closed and reported to
                                // UploadProgressInner as chunkSize*chunkNum bytes, so progress
                                // advances without sending.
                                if (chunkNum >= oCompressedFileInfo._nCompressedChunckOffset || oCompressedFileInfo._nCompressedChunckOffset == 0)
                                {
                                    oErrorInfoResult2 = oUploadCompressedStream(secondPart, new Uri(serverName),
                                                        serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, machineName, sUserID, chunkNum, "", false, fileToBackup.Length, false);
                                }
                                else
                                {
                                    secondPart.Close();
                                    UploadProgressInner(gsFile.sBackupFileSource, (long)chunkSize * chunkNum, fileToBackup.Length, 1, chunkSize, true);
                                }

                                chunkNum++;

                                if (oErrorInfoResult2 != null)
                                {
                                    Debug.Print("-- Error in  UploadCompressdOntheFlyChunkes 2 ({0} ==> {1})", oErrorInfoResult2.enumErrorCode, oErrorInfoResult2.sErrorMessage);
                                    // Passed as non-final because the remainder still follows;
                                    // only Success lets the second piece go out.
                                    if (bParseResult(oErrorInfoResult2, false, OntheflyZipStream, fileToBackup) == false)
                                        return;
                                }

                                XSPManager.ErrorInfo oErrorInfoResult3 = null;
                                if (chunkNum >= oCompressedFileInfo._nCompressedChunckOffset || oCompressedFileInfo._nCompressedChunckOffset == 0)
                                {
                                    oErrorInfoResult3 = oUploadCompressedStream(secondParttocurEnc, new Uri(serverName),
                                                        serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, machineName, sUserID, chunkNum, "", true, fileToBackup.Length, false);
                                }
                                else
                                {
                                    secondParttocurEnc.Close();
                                    UploadProgressInner(gsFile.sBackupFileSource, (long)chunkSize * chunkNum, fileToBackup.Length, 1, chunkSize, true);
                                }

                                chunkNum++;
                                OntheflyZipStream.vClear();

                                if (oErrorInfoResult3 != null)
                                {
                                    Debug.Print("-- Error in  UploadCompressdOntheFlyChunkes 3 ({0} ==> {1})", oErrorInfoResult3.enumErrorCode, oErrorInfoResult3.sErrorMessage);
                                    // Passed as final: on Success bParseResult completes the file
                                    // and returns false, so the method ends here in every case.
                                    if (bParseResult(oErrorInfoResult3, true, OntheflyZipStream, fileToBackup) == false)
                                        return;
                                }
                            }
                            else
                            {
                                Debug.Print("\t\t UploadCompressdOntheFlyChunkes ==> LAST chunk # {0} compressed . Direct UPLOAD ...", fileStreamPosition);
                                XSPManager.ErrorInfo oErrorInfoResult = null;
                                if (chunkNum >= oCompressedFileInfo._nCompressedChunckOffset || oCompressedFileInfo._nCompressedChunckOffset == 0)
                                {
                                    oErrorInfoResult = oUploadCompressedStream(latestSliced, new Uri(serverName),
                                                        serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, machineName, sUserID, chunkNum, "", true, fileToBackup.Length, false);
                                }
                                else
                                {
                                    latestSliced.Close();
                                    UploadProgressInner(gsFile.sBackupFileSource, (long)chunkSize * chunkNum, fileToBackup.Length, 1, chunkSize, true);
                                }
                                chunkNum++;
                                OntheflyZipStream.vClear();

                                if (oErrorInfoResult != null)
                                {
                                    Debug.Print("-- Error in  UploadCompressdOntheFlyChunkes 4 ({0} ==> {1})", oErrorInfoResult.enumErrorCode, oErrorInfoResult.sErrorMessage);
                                    if (bParseResult(oErrorInfoResult, true, OntheflyZipStream, fileToBackup) == false)
                                        return;
                                }
                            }
                            // Leaves the loop after the final chunk even if no upload returned an
                            // error result.
                            break;
                        }

                        
                        // Unread bytes of the source; once bLastBytesRead is true this is 0, so
                        // nothing is read or compressed this pass and only pending compressed data
                        // is split below.
                        long sizeRemainingFromOriginalFile = (fileToBackup.Length - total_bytes_read_from_file);

                        
                        // The buffer is chunkSize, or smaller for the tail: 2500 bytes with
                        // chunkSize 1000 gives a 500-byte buffer on the third pass.
                        if (sizeRemainingFromOriginalFile >= chunkSize)
                            readBuffer = new byte[chunkSize];
                        else
                            readBuffer = new byte[sizeRemainingFromOriginalFile];



                        if (sizeRemainingFromOriginalFile > 0)
                        {
                            // Read may return fewer bytes than asked, so only cur_read_size bytes
                            // are compressed and counted; bLastBytesRead turns true only when the
                            // running total equals the file length.
                            cur_read_size = fileToBackup.Read(readBuffer, 0, readBuffer.Length);
                            total_bytes_read_from_file += cur_read_size;
                            bLastBytesRead = (total_bytes_read_from_file == fileToBackup.Length) ? true : false;
                            OntheflyZipStream.vCompress(readBuffer, cur_read_size);
                        }

                        readBuffer = null;
                        // Drops the buffer and forces a collection so each chunk-sized array is
                        // reclaimed before the next one is allocated.
                        GC.Collect();

                        // More than one chunk of compressed data is pending: the first chunkSize
                        // bytes go out as a non-final chunk and the overflow becomes the start of
                        // the next. With less than chunkSize pending, nothing is sent this pass
                        // and the next read adds more.
                        if (OntheflyZipStream.oCompressedOutputStream.Position > chunkSize)
                        {
                            MemoryStream firstPartofcurEnc = new MemoryStream();
                            var firstPart = oSplitCompressedStream(OntheflyZipStream.oCompressedOutputStream, out firstPartofcurEnc, chunkSize);

                            XSPManager.ErrorInfo oErrorInfoResult = null;
                            // The piece is sent only when chunkNum is above the resume offset or
                            // no offset is in effect; otherwise it is closed and reported as
                            // progress.
                            bool isNotCompleted = chunkNum > oCompressedFileInfo._nCompressedChunckOffset || oCompressedFileInfo._nCompressedChunckOffset == 0;
                            if (isNotCompleted)
                            {
                                oErrorInfoResult = oUploadCompressedStream(firstPart, new Uri(serverName),
                                                    serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, machineName, sUserID, chunkNum, "", false, fileToBackup.Length, false);
                            }
                            else
                            {
                                firstPart.Close();
                                UploadProgressInner(gsFile.fileSource, (long)chunkSize * chunkNum, fileToBackup.Length, 1, chunkSize, true);
                            }
                            chunkNum++;
                            if (oErrorInfoResult != null)
                            {
                                Debug.Print("-- Error in  UploadCompressdOntheFlyChunkes 5 ({0} ==> {1})", oErrorInfoResult.enumErrorCode, oErrorInfoResult.sErrorMessage);
                                // Non-final, so Success returns true and the loop goes on; any
                                // other code has already been reported inside bParseResult and
                                // ends the method.
                                if (bParseResult(oErrorInfoResult, false, OntheflyZipStream, fileToBackup) == false)
                                    return;
                            }

                            // Resume snapshot taken after this chunk was sent or skipped:
                            // compressed position, source bytes read and the next chunkNum,
                            // together with the file hash.
                            CompressedFileInfo oResumeInfo = new CompressedFileInfo(gsFile.fileSource, OntheflyZipStream.oCompressedOutputStream.Position,
                                total_bytes_read_from_file, chunkNum, gsFile.fileHash);

                            // The overflow firstPartofcurEnc seeds the reset output, so no
                            // compressed byte is lost between chunks; the snapshot and the sent
                            // flag go along with it.
                            OntheflyZipStream.vResetZipMemoryStream(0, firstPartofcurEnc, oResumeInfo, isNotCompleted);
                        }
                        else if (OntheflyZipStream.oCompressedOutputStream.Position >= chunkSize)
                        {
                            if (OntheflyZipStream.oCompressedOutputStream.Position == chunkSize)
                            {
                                XSPManager.ErrorInfo oErrorInfoResult = null;
                                MemoryStream exactChunkStream = new MemoryStream();
                                bool isExactSent = chunkNum >= oCompressedFileInfo._nCompressedChunckOffset || oCompressedFileInfo._nCompressedChunckOffset == 0;
                                if (isExactSent)
                                {
                                    // vCopyStream copies the pending bytes into exactChunkStream,
                                    // which is sent as a non-final chunk.
                                    vCopyStream(OntheflyZipStream.oCompressedOutputStream, ref exactChunkStream, false);
                                    oErrorInfoResult = oUploadCompressedStream(exactChunkStream, new Uri(serverName),
                                                        serverName, userName, password, machineName, GUID, chunkSize, bufferSize, gsFile, tries, machineName, sUserID, chunkNum, "", false, fileToBackup.Length, false);
                                }
                                else
                                {
                                    exactChunkStream.Close();
                                }
                                chunkNum++;
                                if (oErrorInfoResult != null)
                                {
                                    Debug.Print("-- Error in  UploadCompressdOntheFlyChunkes 6 ({0} ==> {1})", oErrorInfoResult.enumErrorCode, oErrorInfoResult.sErrorMessage);
                                    if (bParseResult(oErrorInfoResult, false, OntheflyZipStream, fileToBackup) == false)
                                        return;
                                }

                                CompressedFileInfo oResumeInfo = new CompressedFileInfo(gsFile.fileSource, OntheflyZipStream.oCompressedOutputStream.Position,
                                    total_bytes_read_from_file, chunkNum, gsFile.fileHash);
                                // Nothing overflowed, so the output restarts from an empty stream.
                                OntheflyZipStream.vResetZipMemoryStream(0, new MemoryStream(), oResumeInfo, isExactSent);
                            }
                        }
                    }
                    Debug.Print("UploadCompressdOntheFlyChunkes ==> After Finished for loop of all file {0} chunks (count: {1})\n\n", gsFile.sBackupFileSource, totalChunkCount);

                }
            }
            catch (IOException ioEx)
            {
                // An IOException is reported against this file as IOError. The using block has
                // closed the source and the finally block still clears the zip stream.
                Debug.Print("--- Exception (IO) in UploadCompressdOntheFlyChunkes ==> {0}", ioEx);
                _logger.LogException("     XspManager UploadChunks IO Error " + ioEx.Message, ioEx);

                UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.IOError);
                return;
            }
            catch (Exception ex)
            {
                // Any other exception is reported through ErrorOccurredInner as
                // BackupServiceInternalException, not against the file.
                Debug.Print("--- Exception (General) in UploadCompressdOntheFlyChunkes ==> {0}", ex);
                _logger.LogException("     XspManager UploadCompressdOntheFlyChunkes : " + ex.Message, ex);
                ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.BackupServiceInternalException, ex.Message);
                return;
            }
            finally
            {
                // Runs on every exit from the try block, including the early returns after
                // bParseResult and the break after the final chunk.
                OntheflyZipStream.vClear();
            }
        }

        /// <summary>
        /// Turns one upload result into the decision whether to keep sending: it returns true only
        /// for Success on a non-final chunk. Every other case reports the outcome and returns
        /// false, which the caller treats as the end of this file.
        /// </summary>
        private bool bParseResult(ErrorInfo oErrorInfo, bool bisLastChunck, OntheflyZipStreamClass OntheflyZipStream, FileStream fsSource)
        {
            OnlineHandlerBase.GSFile gsFile = oErrorInfo.gsfFile;
            string sErrorMessage = oErrorInfo.sErrorMessage;
            LanreNor.DalvoniaErrorCodes enumErrorCode = oErrorInfo.enumErrorCode;

            switch (enumErrorCode)
            {
                case LanreNor.DalvoniaErrorCodes.Success:
                    _logger.LogToFile("     XspManager UploadChunks .... Success", LogActionStatus.StatusSuccess, LogActionType.ActionStart);
                    // On Success for the final chunk, it closes the source and removes the
                    // FailedElasticDB entry keyed by a hash of fileDestination and fileHash. It
                    // then reports completion and deletes the saved state files, so no later run
                    // resumes this file.
                    if (bisLastChunck == true)
                    {
                        try
                        {
                            fsSource.Close();
                        }
                        catch (Exception) { }
                        // removing from faildtransdb
                        ulong failedTransId = FailedElasticDB.CalculateHash(gsFile.fileDestination, gsFile.fileHash);
                        FailedElasticDB.Instance().TryRemoveItem(failedTransId);

                        UploadCompleteInner(gsFile.fileSource, true, LanreNor.DalvoniaErrorCodes.Success);
                        OntheflyZipStream.vDeleteStateFilesOnComplete(gsFile.fileSource);
                        return false;
                    }
                    return true;
                // IOError, AccessDenied, FileAborted and UploadIDNotExists are reported against
                // the file via UploadCompleteInner; account-, user- and machine-level codes go
                // through ErrorOccurredInner.
                case LanreNor.DalvoniaErrorCodes.IOError:
                    _logger.LogToFile("     XspManager UploadChunks IO Error (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.IOError);
                    return false;
                case LanreNor.DalvoniaErrorCodes.AuthenticationError:
                    _logger.LogToFile("     XspManager UploadChunks AuthenticationError (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AuthenticationError, sErrorMessage);
                    return false;
                case LanreNor.DalvoniaErrorCodes.InvalidPassword:
                    _logger.LogToFile("     XspManager ploadChunks InvalidPassword (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.InvalidPassword, sErrorMessage);
                    return false;
                case LanreNor.DalvoniaErrorCodes.AccessDenied:
                    _logger.LogToFile("     XspManager UploadChunks Access Denied (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.AccessDenied);
                    return false;
                case LanreNor.DalvoniaErrorCodes.BackupServiceInternalException:
                    _logger.LogToFile("     XspManager UploadChunks Internal Exception (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.BackupServiceInternalException, sErrorMessage);
                    return false;
                case LanreNor.DalvoniaErrorCodes.MachineSuspended:
                    _logger.LogToFile("     XspManager UploadChunks MachineSuspended (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.MachineSuspended, sErrorMessage);
                    return false;
                case LanreNor.DalvoniaErrorCodes.AccountSuspended:
                    _logger.LogToFile("     XspManager UploadChunks AccountSuspended (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AccountSuspended, sErrorMessage);
                    return false;
                case LanreNor.DalvoniaErrorCodes.UserSuspended:
                    _logger.LogToFile("     XspManager UploadChunks UserSuspended (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.UserSuspended, sErrorMessage);
                    return false;
                case LanreNor.DalvoniaErrorCodes.AccountExpired:
                    _logger.LogToFile("     XspManager Download Full Files AccountExpired (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.AccountExpired, sErrorMessage);
                    return false;
                case LanreNor.DalvoniaErrorCodes.MachineQuotaExceeded:
                    _logger.LogToFile("     XspManager UploadChunks MachineQuotaExceeded (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.MachineQuotaExceeded, sErrorMessage);
                    return false;
                case LanreNor.DalvoniaErrorCodes.MachineDeleted:
                // Both deletion codes are reported as DeletedMachine.
                case LanreNor.DalvoniaErrorCodes.DeletedMachine:
                    _logger.LogToFile("     XspManager UploadChunks DeletedMachine (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    ErrorOccurredInner(LanreNor.DalvoniaErrorCodes.DeletedMachine, sErrorMessage);
                    return false;
                case LanreNor.DalvoniaErrorCodes.UserQuotaExceeded:
                    _logger.LogToFile("     XspManager UploadChunks UserQuotaExceeded (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    ErrorOccurredInner(enumErrorCode, sErrorMessage);
                    return false;
                case LanreNor.DalvoniaErrorCodes.AccountQuotaExceeded:
                    _logger.LogToFile("     XspManager UploadChunks AccountQuotaExceeded (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    ErrorOccurredInner(enumErrorCode, sErrorMessage);
                    return false;
                // The server already has the content, so the file is reported as a successful
                // completion and its state files are deleted, though the log line uses error
                // status.
                case LanreNor.DalvoniaErrorCodes.DedupExist:
                    _logger.LogToFile("     XspManager UploadChunks DedupExist (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    UploadCompleteInner(gsFile.fileSource, true, LanreNor.DalvoniaErrorCodes.Success);
                    OntheflyZipStream.vDeleteStateFilesOnComplete(gsFile.fileSource);
                    return false;
                case LanreNor.DalvoniaErrorCodes.FileAborted:
                    UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.FileAborted);
                    _logger.LogToFile("     XspManager UploadChunks FileAborted ... ", LogActionStatus.StatusError, LogActionType.ActionError);
                    return false;
                case LanreNor.DalvoniaErrorCodes.UploadIDNotExists:
                    _logger.LogToFile("     XspManager UploadChunks UploadIDNotExists (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    UploadCompleteInner(gsFile.fileSource, false, LanreNor.DalvoniaErrorCodes.UploadIDNotExists);
                    return false;
                case LanreNor.DalvoniaErrorCodes.DateLimitExceeded:
                    ErrorOccurredInner(enumErrorCode, sErrorMessage);
                    return false;
                // A pause only logs and stops; the state files are not deleted here, unlike on the
                // completion paths.
                case LanreNor.DalvoniaErrorCodes.FilePaused:
                     _logger.LogToFile("     XspManager UploadChunks FilePaused ... ", LogActionStatus.StatusError, LogActionType.ActionError);
                    return false;
                // Codes not listed above are passed unchanged to ErrorOccurredInner.
                default:
                    _logger.LogToFile("     XspManager UploadChunks InternalException-Default case (Server Side)", LogActionStatus.StatusError, LogActionType.ActionError);
                    ErrorOccurredInner(enumErrorCode, sErrorMessage);
                    return false;
            }
        }

        /// <summary>
        /// Batch entry point: clears _abortSignal so a value set by an earlier run is not carried
        /// into this batch. It then delegates all the work to SendFullFilesThread, passing the
        /// given files plus 0 and false as its extra arguments.
        /// </summary>
        public void UploadMultiFiles(string serverName, string userName, string password, string machineName, string GUID, int maxFilestoUpload, 
            int bufferSize, OnlineHandlerBase.GSFile[] gsFiles, string sMachineID, string sUserID)
        {
            _abortSignal = false;
            
            SendFullFilesThread(serverName, userName, password, machineName, GUID, maxFilestoUpload, bufferSize, gsFiles, 0, sMachineID, sUserID, false);

            
        }
    }
}
