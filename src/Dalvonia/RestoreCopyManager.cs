/*
 * Restores downloaded backup data to disk on two background threads that poll queues held by a
 * RestoreWorkers object. The copy thread copies or unzips whole cache files to their restore
 * location. For ranged items, it writes each downloaded chunk into a per-file temp file in the
 * cache until FillSize reaches the compressed size, then extracts that file to
 * "<destination>.zlztmp" and moves it into place. The delta thread merges a block source with a
 * block file through xdeltaManager into the restored file, then applies the block's date and
 * attributes. Results are reported through the four events, which are raised directly, so handlers
 * must be attached before items are queued. The two busy flags are the only state shared across
 * threads.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;

using Ionic.Crc;
using Ionic.Zip;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.xDeltaManager;
using Platforms;

using LanreNor;

using JalteTra;
namespace Dalvonia
{
	/// <summary>
	/// Created with a RestoreWorkers instance, which supplies the copy and delta queues, the abort
	/// state, the encryption password, the options and the restore list. The constructor starts
	/// both worker threads at once; WaitForCopyToFinish ends them.
	/// </summary>
	class RestoreCopyManager
    {
        #region CopyFileInfo Property Class
        /// <summary>
        /// Parameters for one copy operation, built by CopyFeederThread and passed by reference
        /// into CopyFile and CopyChunk. Those methods write back into it: CopyChunk raises
        /// FillSize, and CopyFile may replace FileSource with the assembled chunk file.
        /// </summary>
        public class CopyFileInfo
        {
            /// <summary>
            /// ModificationDate starts at the current time, but CopyFeederThread overwrites it with
            /// the item's ModDate before copying, so the default only matters if the object is used
            /// elsewhere.
            /// </summary>
            public CopyFileInfo()
            {
                FileSource = string.Empty;
                FileDestination = string.Empty;
                EncryptionPassword = string.Empty;
                IsCompressed = false ;
                IsEncrypted = false ;
                IsRangedFile =false;
                FileAttributes = 0 ;
                ModificationDate = DateTime.Now;
                FileId = 0;
                TotalSize = 0;
                StartRange = 0;
                EndRange = 0;
                CompressedSize =0;
                _offsetId = 0;
                _FillSize = 0;
            }

            private string _FileSource;
            private string _FileDestination;
            private string _EncryptionPassword;
            private UInt64 _FileId;
            /// <summary>
            /// Identifies the chunk being copied; it is passed back through eventCopyChunkComplete
            /// and is 0 for whole files.
            /// </summary>
            private UInt64 _offsetId;
            private UInt64 _TotalSize;
            private UInt64 _StartRange;
            private UInt64 _EndRange;
            /// <summary>
            /// Size of the cached download. For ranged files, it is both the length the chunk temp
            /// file is reserved at and the target FillSize must equal.
            /// </summary>
            private UInt64 _CompSize;
            /// <summary>
            /// Bytes of a ranged file already written into its chunk temp file across all chunks so
            /// far. A value of 0 tells CopyChunk that this is the first chunk and the temp files
            /// must be created.
            /// </summary>
            private UInt64 _FillSize;
            private bool _IsCompressed;
            private bool _isEncrypted;
            private bool _isRangedFile;
            /// <summary>
            /// Stored as an int and cast to System.IO.FileAttributes when applied to the restored
            /// file.
            /// </summary>
            private int _FileAttributes;
            private DateTime _ModificationDate;

            public string FileSource
            {
                get { return _FileSource; }
                set { _FileSource = value; }
            }

            public string FileDestination
            {
                get { return _FileDestination; }
                set { _FileDestination = value; }
            }

            public string EncryptionPassword
            {
                get { return _EncryptionPassword; }
                set { _EncryptionPassword = value; }
            }

            public bool IsCompressed
            {
                get { return _IsCompressed; }
                set { _IsCompressed = value; }
            }

            public bool IsEncrypted
            {
                get { return _isEncrypted; }
                set { _isEncrypted = value; }
            }

            public int FileAttributes
            {
                get { return _FileAttributes; }
                set { _FileAttributes = value; }
            }

            public DateTime ModificationDate
            {
                get { return _ModificationDate; }
                set { _ModificationDate = value; }
            }

            public UInt64 FileId
            {
                get { return _FileId; }
                set { _FileId = value; }
            }

            /// <summary>
            /// The chunk identifier reported with eventCopyChunkComplete; the feeder sets it from
            /// RangeOffsetId only for ranged items.
            /// </summary>
            public UInt64 OffsetID
            {
                get { return _offsetId; }
                set { _offsetId = value; }
            }

            /// <summary>
            /// Flat, uncompressed size. Progress events use it as the total, and the destination
            /// staging file of a ranged file is reserved at this length.
            /// </summary>
            public UInt64 TotalSize
            {
                get { return _TotalSize; }
                set { _TotalSize = value; }
            }

            /// <summary>
            /// Compared against FillSize in IsRangeFileCompleted, so for ranged files it must equal
            /// the sum of all chunk lengths.
            /// </summary>
            public UInt64 CompressedSize
            {
                get { return _CompSize; }
                set { _CompSize = value; }
            }
            /// <summary>
            /// Byte offset in the chunk temp file where this chunk's data is written.
            /// </summary>
            public UInt64 StartRange
            {
                get { return _StartRange; }
                set { _StartRange = value; }
            }

            /// <summary>
            /// Only logged; the amount written is the full length of the chunk file, not EndRange
            /// minus StartRange.
            /// </summary>
            public UInt64 EndRange
            {
                get { return _EndRange; }
                set { _EndRange = value; }
            }

            /// <summary>
            /// Updated by CopyChunk after each successful chunk and copied back to the restore list
            /// by the feeder.
            /// </summary>
            public UInt64 FillSize
            {
                get { return _FillSize; }
                set { _FillSize = value; }
            }

            /// <summary>
            /// Selects the chunk path in CopyFile: the chunk is assembled first, and extraction and
            /// the final move only happen once the file is complete.
            /// </summary>
            public bool IsRangedFile
            {
                get { return _isRangedFile; }
                set { _isRangedFile = value; }
            }
        }
        #endregion

        #region Copy Delegates
        /// <summary>
        /// This delegate will be called to update the main restore process with progress details about current launched copy process
        /// </summary>
        /// <param name="fileId">File ID</param>
        /// <param name="totalSize">Total size of the copied file</param>
        /// <param name="TransferredSize">New Transferred Size</param>
        public delegate void CopyProgressDelegate( UInt64 fileId , UInt64 totalSize, UInt64 TransferredSize );

        /// <summary>
        /// This delegate will be called to update the main restore process with copy complete details
        /// </summary>
        /// <param name="fileId">File ID</param>
        /// <param name="bSuccess">Was copy successful</param>
        /// <param name="err">Error during copy if available</param>
        public delegate void CopyCompleteDelegate( UInt64 fileId , bool bSuccess, RestoreErrors err );
        
        /// <summary>
        /// This delegate will be called to update the main restore process with copy complete details for specific _chunk
        /// </summary>
        /// <param name="offsetID">_chunk offset id</param>
        /// <param name="bSuccess">Was copy successful</param>
        /// <param name="err">Error during copy if available</param>
        public delegate void CopyChunkCompleteDelegate( UInt64 offsetID , bool bSuccess, RestoreErrors err );
        
        /// <summary>
        /// This delegate will be called to update the main restore process with _delta file construction complete details
        /// </summary>
        /// <param name="SourcefileId">File ID</param>
        /// <param name="bSuccess">Was construction successful</param>
        /// <param name="error">Error during construction if available</param>
        public delegate void XDeltaCompleteDelegate(UInt64 SourcefileId , bool bSuccess, RestoreErrors error  );

        /// <summary>
        /// Event that is fired to update the main restore process with copy progress details
        /// </summary>
        public event CopyProgressDelegate eventCopyProgress;
        /// <summary>
        /// Event that is fired to update the main restore process with copy complete details
        /// </summary>
        public event CopyCompleteDelegate eventCopyComplete;
        /// <summary>
        /// Event that is fired to update the main restore process with copy complete details
        /// </summary>
        public event CopyChunkCompleteDelegate eventCopyChunkComplete;
        /// <summary>
        /// Event that is fired to update the main restore process with _delta file construction complete details
        /// </summary>
        public event XDeltaCompleteDelegate eventXDeltaComplete;

        #endregion

        #region Helper methods
        /// <summary>
        /// Suffix for two kinds of temp files: the per-file chunk assembly file
        /// "&lt;FileId&gt;.zlztmp" next to the chunk, and the staging file
        /// "&lt;destination&gt;.zlztmp" that is moved onto the destination.
        /// </summary>
        private const string              _sTempExtension     = ".zlztmp";

        /// <summary>
        /// Insure that the directory for the given file exists, if not, it will be created
        /// </summary>
        /// <param name="FilePath">Full file path</param>
        private void InsureDirectoryExistence( string FilePath )
        {
            // Serializes folder creation across callers. It throws if the lock object is null,
            // which happens when the parameterless constructor is used.
            lock (_FolderCreationLock)
            {
                // Path.GetDirectoryName returns null for a root path. Directory.Exists(null) then
                // returns false and the null check below skips creation.
                string FolderPath = Path.GetDirectoryName(FilePath);

                try
                {
                    // Failures are only logged, so an uncreated folder shows up later as an
                    // exception when the output stream is opened.
                    if (Directory.Exists(FolderPath) == false)
                    {
                        if (FolderPath != null) Directory.CreateDirectory(FolderPath);
                    }
                }
                catch (Exception ex)
                {
                    CoreStaticMembers.ologger.LogToFile("Failed to Create Folder: " + FolderPath, LogActionStatus.Error, LogActionType.Exception);
                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Error, LogActionType.Exception);
                }
            }
        }
        #endregion

        #region Local Variables & Constructors & Destructors
        /// <summary>
        /// The 1 MiB (1048576 bytes) size used both for FileStream buffers and for the read buffer
        /// in every copy loop.
        /// </summary>
        private int                       _nCopyBufferSize    = 1024 * 1024;

        /// <summary>
        /// Only the constructor that takes a worker assigns this and the other references. The
        /// parameterless one leaves them null and starts no threads.
        /// </summary>
        private object                    _FolderCreationLock = null;
        private RestoreWorkers            _restoreWorker      = null;
        private Thread                    _threadCopyFeeder   = null;
        private Thread                    _threadDeltaFeeder  = null;
        /// <summary>
        /// Written by the copy and delta threads and read through IsProcessingFile from other
        /// threads. Each flag is true while its thread is draining its queue.
        /// </summary>
        private bool                      _bIsCopyProcessingFile      = false;
        private bool                      _bIsXDeltaProcessingFile    = false;

        /// <summary>
        /// Validates the worker before any thread starts, because both threads dereference
        /// _restoreWorker on their first loop.
        /// </summary>
        public RestoreCopyManager( RestoreWorkers worker )
        {
            if (worker == null)
            {
                CoreStaticMembers.ologger.LogToFile("Invalid restore worker object set in copy manager");
                throw new Exception( "Invalid restore worker set" );
            }

            // The worker must be set before the threads start, since both begin polling its queues
            // immediately.
            _restoreWorker = worker;

            // Created before the threads start because CopyFile, running on the copy thread, locks
            // on it.
            _FolderCreationLock = new object();

            // Copy Worker
            _threadCopyFeeder = new Thread( CopyFeederThread );
            // Starting here means items already queued begin processing before the caller has a
            // chance to attach event handlers.
            _threadCopyFeeder.Start();

            // Delta Xdelta worker
            _threadDeltaFeeder = new Thread( DeltaFeederThread );
            _threadDeltaFeeder.Start();
        }

        /// <summary>
        /// Builds an instance with no worker and no threads. CopyFile cannot run on it because it
        /// needs both _restoreWorker and the lock object.
        /// </summary>
        public RestoreCopyManager()
        { }

        /// <summary>
        /// Wait for copy/unzip worker and xdelta worker to finish there current processing
        /// </summary>
        public void WaitForCopyToFinish()
        {
            // This does not wait for the queues to drain. Each live thread is aborted, which
            // interrupts any item in progress, and Join then blocks until that thread has ended.
            // The copy thread is stopped first, then the delta thread.
            if (_threadCopyFeeder != null)
            {
                if (_threadCopyFeeder.IsAlive)
                {
                    // Abort raises ThreadAbortException inside the feeder, so its finally blocks
                    // run, and the busy flag may stay true because the end-of-method reset is
                    // skipped.
                    _threadCopyFeeder.Abort();
                    _threadCopyFeeder.Join();
                }
            }
            if (_threadDeltaFeeder != null)
            {
                if (_threadDeltaFeeder.IsAlive)
                {
                    _threadDeltaFeeder.Abort();
                    _threadDeltaFeeder.Join();
                }
            }
        }

        /// <summary>
        /// True while either thread is inside its inner loop. A thread clears its flag only when it
        /// finds its queue empty or when it exits normally.
        /// </summary>
        public bool IsProcessingFile { get { return _bIsCopyProcessingFile || _bIsXDeltaProcessingFile; } }
        #endregion

        #region File copy and zip extract worker
        /// <summary>
        /// Copy/Zip extract worker
        /// </summary>
        void CopyFeederThread()
        {
            // Enforce invariant Culture
            Thread.CurrentThread.CurrentCulture = new CultureInfo( string.Empty );

            // The outer loop polls every 100 ms while the queue is empty and exits once the worker
            // reports an abort. Otherwise it drains the queue in the inner loop below.
            while( true )
            {
                // The sleep happens only when the queue is empty, so a busy queue is drained
                // without delay.
                if (_restoreWorker.GetCopyQueueCount() == 0)
                {
                    _bIsCopyProcessingFile = false;

                    Thread.Sleep( 100 );

                    if (_restoreWorker.IsWorkerAborted() == true)
                        break;
                }

                // Abort is checked before each item, so items still queued at abort time are left
                // in the queue.
                while ((_restoreWorker.GetCopyQueueCount() > 0) && (_restoreWorker.IsWorkerAborted() == false))
                {
                    // Starts false so that any exception path is treated as a failure by the
                    // finally block.
                    bool bSuccess = false;
                    // Set once CopyFile may have replaced destPath: a ranged item writes only its
                    // temp file until the final move, and a failure before CopyFile writes nothing.
                    bool bDestWritten = false;
                    // CopyFile overwrites this with its own result; it keeps EXCEPTION only if
                    // CopyFile is never reached.
                    RestoreErrors error = RestoreErrors.EXCEPTION;

                    // Set per item, so IsProcessingFile reports true from the first dequeue until
                    // the queue is found empty again.
                    _bIsCopyProcessingFile = true;

                    // Get the next file to copy
                    RestoreWorkers.CopyItem copyItem = _restoreWorker.GetRestoreItemFromCopyQueue();

                    // A queue entry without a RestoreItem is logged and dropped before the try
                    // block, so no event is raised and no cleanup runs for it.
                    if (copyItem.RestoreItem == null)
                    {
                        CoreStaticMembers.ologger.LogError("File info is corrupted...");
                        continue;
                    }

                    // fileInfo is the restore-list entry, and the code below updates it in place
                    // (RestoreLocation, FillSize) before saving it back to the restore list.
                    RestoreFileInfoItem fileInfo    = copyItem.RestoreItem;

                    // The destination starts at RestoreLocation. It is replaced by
                    // TempDeltaRepository for block items, or by a "(n)" variant when the name is
                    // taken.
                    string destPath     = fileInfo.RestoreLocation;

                    Console.WriteLine("*** Dalvonia.RestoreCopyManager.CopyFeederThread : Current Restore Item FilePath {0} Distination ==> {1} ", fileInfo.FilePath, destPath );

                    try
                    {
                        // The hash of FilePath serves as the file's id in every event, in the
                        // restore list, and as the name of the chunk temp file ("<uHash>.zlztmp").
                        UInt64 uHash = HashGenerator.uComputeHashForString( fileInfo.FilePath );
                        
                        // Block sources and block files are xdelta inputs, so they go to
                        // TempDeltaRepository for the delta thread rather than to the restore
                        // location. A block file's id is the hash of the decimal string of its
                        // hash, so it never shares an id with its source.
                        if (fileInfo.IsBlockFile || fileInfo.IsBlockSource)
                        {
                            if (fileInfo.IsBlockSource == false)
                                uHash = HashGenerator.uComputeHashForString(uHash.ToString());

                            destPath = fileInfo.TempDeltaRepository;
                        }
                        else
                        {
                            // Protecting restores from overwriting existing files
                            // This might not be required as the restore is checking for existing files and then changes the restore location appropriatley
                            if (fileInfo.UseLongPathAsDest)
                            {
                                // exceedMaxPath turns true once at least one "(n)" candidate has
                                // been built, which means the original name was already in use.
                                int incrementalCount = 0;
                                bool exceedMaxPath = false;
                                string longPath = destPath;
                                // This appends "(n)" to the name before its extension, counting from 0, until
                                // a free name is found. For example, "C:\d\a.txt" is tried as
                                // "C:\d\a(0).txt", then "C:\d\a(1).txt" and so on.
                                // Candidates are always built from RestoreLocation and not from
                                // the previous candidate.
                                while (File.Exists(longPath))
                                {
                                    string fileName     = System.IO.Path.GetFileNameWithoutExtension(fileInfo.RestoreLocation);
                                    string fileExt      = System.IO.Path.GetExtension(fileInfo.RestoreLocation);
                                    string fileLocation = System.IO.Path.GetDirectoryName(fileInfo.RestoreLocation);
                                    longPath = Platform.AppendBS(fileLocation) + fileName + "(" + incrementalCount + ")" + fileExt;

                                    // A name at or beyond MAX_PATH cannot be created, so the file
                                    // is reported failed and this item is abandoned.
                                    if (longPath.Length >= CoreStaticMembers.MAX_PATH)
                                    {
                                        CoreStaticMembers.ologger.LogToFile("File path is larger than windows max path: " + longPath, LogActionStatus.Error, LogActionType.Error);
                                        // The failure is reported before the throw. The outer
                                        // catch only logs, and bDestWritten is still false, so
                                        // nothing is deleted and no second completion event is
                                        // sent.
                                        eventCopyComplete( uHash , false , RestoreErrors.CONSTRUCTION_ERROR );
                                        throw new Exception("File path is larger than windows max path: " + longPath);
                                    }
                                    else
                                    {
                                        incrementalCount ++ ;
                                        exceedMaxPath = true;
                                    }
                                }

                                // Runs only when a new name was chosen. The new location is
                                // written back to the restore list so that later steps and records
                                // use the renamed path.
                                if (exceedMaxPath == true && (string.IsNullOrEmpty(longPath) == false))
                                {
                                    fileInfo.RestoreLocation = longPath;
                                    destPath = longPath;
                                    // This recomputes the same value as uHash, because this branch
                                    // runs only for non-block items, whose uHash is never
                                    // re-hashed.
                                    UInt64 fileHash = HashGenerator.uComputeHashForString(fileInfo.FilePath);
                                    _restoreWorker.AddOrUpdateItemInRestoreList(fileHash, fileInfo, true);
                                }
                            }
                        }

                        // Ranged items read from the downloaded chunk and carry their offset, id
                        // and the file's accumulated FillSize. Whole files read the cache file and
                        // have every range field set to 0.
                        CopyFileInfo info = new CopyFileInfo()
                        {
                            FileSource              = copyItem.IsRanged ? copyItem.ChunkLocation : fileInfo.TempCacheLocation,
                            FileDestination         = destPath,
                            IsCompressed            = fileInfo.IsFileCompressed,
                            IsEncrypted             = fileInfo.IsFileEncrypted,
                            TotalSize               = fileInfo.FileSizeFlat,
                            CompressedSize          = fileInfo.FileSizeCompressed,
                            FileId                  = uHash,
                            StartRange              = copyItem.IsRanged ? copyItem.RangeStart : 0,
                            EndRange                = copyItem.IsRanged ? copyItem.RangeEnd : 0,
                            IsRangedFile            = copyItem.IsRanged,
                            OffsetID                = copyItem.IsRanged ? copyItem.RangeOffsetId : 0,
                            FillSize                = copyItem.IsRanged ? fileInfo.FillSize : 0
                        };

                        // Only whole files are size-checked; a chunk's size is not compared to
                        // anything here.
                        if (copyItem.IsRanged == false)    // to file
                        {
                            // FileInfo.Length throws FileNotFoundException if the cache file is
                            // missing. The outer catch then logs it, and the item gets no
                            // completion event.
                            FileInfo fi = new FileInfo(info.FileSource);

                            // An uncompressed download passes if its length matches either the
                            // flat or the compressed size. For example, with flat 1000 and
                            // compressed 400, a 400-byte cache file passes and a 700-byte one
                            // fails.
                            if (fileInfo.IsFileCompressed != true &&
                                fileInfo.FileSizeFlat != (UInt64)fi.Length &&
                                fileInfo.FileSizeCompressed != (UInt64)fi.Length)
                            {
                                CoreStaticMembers.ologger.LogError("Expected File Size (Flat): " + fileInfo.FileSizeFlat);
                                CoreStaticMembers.ologger.LogError("Expected File Size (Compressed): " + fileInfo.FileSizeCompressed);
                                CoreStaticMembers.ologger.LogError("Downloaded File Size: " + fi.Length );

                                // This failure is reported here because the throw below skips the
                                // completion event at the end of the try block.
                                eventCopyComplete(info.FileId, false, RestoreErrors.COPYERR_MISSING_FILE );
                                throw new Exception("Downloaded file differs in size from original");
                            }
                        }
                        
                        // The password is fetched only for encrypted items; for others it stays
                        // empty and is never applied to the zip stream.
                        if (info.IsEncrypted)
                        {
                            info.EncryptionPassword = _restoreWorker.EncryptionPassword;
                        }

                        info.FileAttributes     = fileInfo.FileAttributes;
                        info.ModificationDate   = fileInfo.ModDate;

                        CoreStaticMembers.ologger.LogToFile(string.Format("File will be copied from: {0} to {1}", info.FileSource, info.FileDestination));

                        // Set just before CopyFile because CopyFile deletes and rewrites the
                        // destination of a whole file. From then on, a failure makes the finally
                        // block remove the partial file.
                        bDestWritten = (copyItem.IsRanged == false);
                        bSuccess = CopyFile(ref info, ref error );

                        Console.WriteLine( "\n\n********************************************************" );
                        Console.WriteLine("** File {0} has been copied {1} with Error {2}" , info.FileDestination , bSuccess.ToString() , error.ToString());
                        Console.WriteLine( "********************************************************\n\n\n" );

                        // Clean up the chunk files if this chunk failed to restore
                        if (bSuccess == false && fileInfo.IsRangedFile == true)
                        {
                            // Failure cleanup for a ranged file removes three files: the
                            // downloaded chunk, the assembly file "<uHash>.zlztmp" beside it (the
                            // same name CopyChunk derives from FileId), and the
                            // "<destination>.zlztmp" staging file. The restore of that file then
                            // has to start again from its first chunk.
                            try 
                            {
                                CoreStaticMembers.ologger.LogError("Failed to copy ranged file or one of its chunks: " + fileInfo.FilePath);

                                CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + copyItem.ChunkLocation);
                                // File.Delete does not throw for a missing file, but it does throw
                                // for a null or invalid path. That exception is caught below, and
                                // the cleanup steps after it are skipped.
                                File.Delete(copyItem.ChunkLocation);

                                // Attempting to delete _chunk cache file as well
                                string cacheFilePath = Path.GetDirectoryName(copyItem.ChunkLocation);
                                // The assembly file lives in the chunk's folder, so its path can
                                // only be built when that folder is known.
                                if (string.IsNullOrEmpty(cacheFilePath) == false)
                                {
                                    cacheFilePath = Path.Combine(cacheFilePath, uHash.ToString());
                                    cacheFilePath += _sTempExtension;
                                    CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + cacheFilePath);
                                    File.Delete(cacheFilePath);
                                }

                                // Attempting to delete destination file as well
                                if (string.IsNullOrEmpty(info.FileDestination) == false)
                                {
                                    // The staging file name mirrors the one CopyChunk reserves and
                                    // CopyFile writes before the move.
                                    string destFilePath = info.FileDestination + _sTempExtension;
                                    CoreStaticMembers.ologger.LogToFile("Deleting file in destination: " + destFilePath);
                                    File.Delete(destFilePath);
                                }

                                // If any deletion above throws, this event is skipped and
                                // execution falls through to the catch. The completion event near
                                // the end of the try block then reports CopyFile's error instead.
                                eventCopyComplete( uHash , false , RestoreErrors.CHUNK_DOWNLOAD_FAILURE );
                                // The file is reported failed here once, so it skips the
                                // completion report below.
                                continue;
                            }
                            catch (Exception ex)
                            {
                                CoreStaticMembers.ologger.LogException("Failed delete Chunk or filldestination");
                                CoreStaticMembers.ologger.LogException("Chunk location: " + (copyItem.ChunkLocation ?? ""));
                                CoreStaticMembers.ologger.LogException("Exception Message: ", ex);
                            }
                        }

                        // Chunks file are copied to _chunk cache, now move _chunk to final destination and check if we need to initiate file restore
                        if (bSuccess == true && fileInfo.IsRangedFile == true)
                        {
                            // Copy complete
                            CoreStaticMembers.ologger.LogToFile("Copy Range Success");

                            // info.FillSize already includes this chunk's bytes, added by
                            // CopyChunk, and it is copied back to the restore-list entry. For
                            // example, a 3145728-byte download sent as three 1048576-byte chunks
                            // reads 1048576, then 2097152, then 3145728.
                            CoreStaticMembers.ologger.LogToFile("Old Filled Size= " + fileInfo.FillSize.ToString());

                            // Chunk successfully copied
                            fileInfo.FillSize = info.FillSize;

                            CoreStaticMembers.ologger.LogToFile("New Filled Size= " + fileInfo.FillSize.ToString());

                            CoreStaticMembers.ologger.LogToFile(string.Format("Ranged File: {0}, FillSize: {1} bytes" , fileInfo.FilePath, fileInfo.FillSize));

                            // Update FillSize field of restored file
                            _restoreWorker.AddOrUpdateItemInRestoreList(uHash, fileInfo, true);

                            // Force transaction, to ensure FillSize column is correctly stored
                            _restoreWorker.ForceCommitAllPendingTransactions(true);

                            // Check if we are done with this file or not
                            if (IsRangeFileCompleted(info) == false)
                            {
                                // Completion is judged from the updated FillSize. In the
                                // three-chunk example, the first two chunks take this branch and
                                // only the third does not.
                                try
                                {
                                    CoreStaticMembers.ologger.LogToFile(string.Format("Range File: {0} did not complete restore, waiting for more chunks from server", fileInfo.FilePath));
                                    // Now that this _chunk has been restored, delete it from _chunk cache
                                    CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + copyItem.ChunkLocation);
                                    // Only the chunk is deleted; the assembly file must stay,
                                    // because later chunks are written into it.
                                    File.Delete(copyItem.ChunkLocation);
                                }
                                catch (Exception delEx)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + (copyItem.ChunkLocation ?? ""), LogActionStatus.Error, LogActionType.Exception);
                                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + delEx.Message, LogActionStatus.Error, LogActionType.Exception);
                                }
                                // Skips setting the date and attributes and the completion event:
                                // the file is not finished yet, and its chunk was already reported
                                // by CopyFile through eventCopyChunkComplete.
                                continue;
                            }
                            else
                            {
                                // By this point CopyFile has already extracted the assembled file
                                // and moved it onto the destination, so both cache files can go.
                                try
                                {
                                    // File is done... remove from chunk cache, done too in final destination
                                    CoreStaticMembers.ologger.LogToFile(string.Format("All Chunks for file: {0} were downloaded, time to restore it to its final destination", fileInfo.FilePath));

                                    CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + copyItem.ChunkLocation);

                                    // The removal continues below to the per-file assembly file,
                                    // whose path follows the same "<uHash>.zlztmp" rule as in the
                                    // failure cleanup.
                                    File.Delete(copyItem.ChunkLocation);

                                    // Attempting to delete _chunk cache file as well
                                    string cacheFilePath = Path.GetDirectoryName(copyItem.ChunkLocation);
                                    if (string.IsNullOrEmpty(cacheFilePath) == false)
                                    {
                                        cacheFilePath = Path.Combine(cacheFilePath, uHash.ToString());
                                        cacheFilePath += _sTempExtension;
                                        CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + cacheFilePath);
                                        File.Delete(cacheFilePath);
                                    }
                                }
                                catch (Exception delEx)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + delEx.Message, LogActionStatus.Error, LogActionType.Exception);
                                }
                            }
                        }

                        // Block items are left alone here because they sit in the delta
                        // repository; the delta thread later applies the block's date and
                        // attributes to the merged file.
                        if (bSuccess == true && fileInfo.IsBlockFile == false && fileInfo.IsBlockSource == false)
                        {
                            // Up to 5 attempts with a 1 s sleep after each failed one except the
                            // last. tries is 0 to 4 when tested, then 1 to 5 inside the body.
                            // After 5 failures the copy still counts as successful.
                            int tries = 0;
                            bool success = false;
                            while (tries++ < 5 && !success)
                            {
                                try
                                {
                                    // The modification time is set before the attributes, since an
                                    // attribute such as ReadOnly applied first could block writing
                                    // the time.
                                    File.SetLastWriteTimeUtc(info.FileDestination, info.ModificationDate);
                                    success = true;
                                }
                                catch (Exception el)
                                {
                                    success = false;
                                    CoreStaticMembers.ologger.LogToFile("Failed to Set file modification date: " + info.FileDestination, LogActionStatus.Error, LogActionType.Exception);
                                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + el.Message, LogActionStatus.Error, LogActionType.Exception);
                                    if (tries < 5)
                                    {
                                        Thread.Sleep(1000);
                                        CoreStaticMembers.ologger.LogToFile("Retrying setting file modification date: " + tries);
                                    }
                                }
                            }

                            // The counters are reset so that the attribute step gets its own 5
                            // attempts.
                            tries = 0;
                            success = false;
                            while (tries++ < 5 && !success)
                            {
                                try
                                {
                                    // The stored int is applied as-is after the cast, replacing
                                    // the destination's current attribute set.
                                    File.SetAttributes(info.FileDestination, (FileAttributes)info.FileAttributes);
                                    success = true;
                                }
                                catch (Exception em)
                                {
                                    success = false;
                                    CoreStaticMembers.ologger.LogToFile("Failed to Set file attributes: " + info.FileDestination, LogActionStatus.Error, LogActionType.Exception);
                                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + em.Message, LogActionStatus.Error, LogActionType.Exception);
                                    if (tries < 5)
                                    {
                                        Thread.Sleep(1000);
                                        CoreStaticMembers.ologger.LogToFile("Retrying setting file attributes: " + tries);
                                    }
                                }
                            }
                        }

                        // For a completed ranged file, CopyFile has already replaced
                        // info.FileSource with the assembly file, which was deleted above.
                        // Deleting a missing file does nothing.
                        try
                        {
                            // Deletion failures are only logged and do not change bSuccess, so the
                            // completion event below still reports the copy result.
                            if (fileInfo.DeleteAfterCopy)
                            {
                                CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + info.FileSource);
                                File.Delete(info.FileSource);
                            }
                        }
                        catch (Exception delEx)
                        {
                            CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + (info.FileSource ?? ""), LogActionStatus.Error, LogActionType.Exception);
                            CoreStaticMembers.ologger.LogToFile("Exception Message: " + delEx.Message, LogActionStatus.Error, LogActionType.Exception);
                        }

                        // Copy complete
                        eventCopyComplete(info.FileId, bSuccess, error);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown after an event was already raised (the size check or a
                        // path that is too long) end up here, as do unexpected failures. In the
                        // latter case the item raises no completion event.
                        CoreStaticMembers.ologger.LogToFile("Exception while copying file: " + fileInfo != null ? destPath : string.Empty, LogActionStatus.Error, LogActionType.Exception);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Exception);
                    }
                    finally
                    {
                        // On a failure after CopyFile began writing, the partly written destPath
                        // is removed, so a half-restored file never remains. A file this item
                        // never wrote is left alone.
                        if (string.IsNullOrEmpty(fileInfo.FilePath) == false && bSuccess == false && bDestWritten)
                        {
                            // File.Exists guards the delete so that a destination CopyFile never
                            // created is skipped quietly.
                            if (File.Exists(destPath))
                            {
                                try
                                {
                                    CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + destPath);
                                    File.Delete(destPath);
                                }
                                catch (Exception eo)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + (destPath ?? ""), LogActionStatus.Error, LogActionType.Exception);
                                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + eo.Message, LogActionStatus.Error, LogActionType.Exception);
                                }
                            }
                        }
                    }
                }

                // Checked after each drain so that an abort during the last item ends the thread
                // without another 100 ms sleep.
                if (_restoreWorker.IsWorkerAborted() == true)
                    break;
            }

            // Cleared on normal exit so IsProcessingFile reads false once the thread has stopped.
            _bIsCopyProcessingFile = false;
        }
        #endregion

        #region xdelta copy construction feeder
        /// <summary>
        /// XDelta file construction worker
        /// </summary>
        void DeltaFeederThread()
        {
            // Enforce invariant Culture
            Thread.CurrentThread.CurrentCulture = new CultureInfo(string.Empty);

            // Polls the delta queue using the same sleep-and-drain pattern as the copy thread,
            // with its own busy flag.
            while (true)
            {
                if (_restoreWorker.GetDeltaQueueCount() == 0)
                {
                    _bIsXDeltaProcessingFile = false;

                    Thread.Sleep(100);

                    if (_restoreWorker.IsWorkerAborted() == true)
                        break;
                }

                // Each pass takes one source and block pair and produces one restored file at the
                // source's restore location.
                while ((_restoreWorker.GetDeltaQueueCount() > 0) && (_restoreWorker.IsWorkerAborted() == false))
                {
                    _bIsXDeltaProcessingFile = true;

                    // Get the next file to copy
                    RestoreWorkers.DeltaItem item = _restoreWorker.GetDeltaItemFromDeltaQueue();
                    
                    // The source item supplies the destination and the event id. The block item
                    // supplies the date and attributes applied after the merge.
                    RestoreFileInfoItem blockSourceInfo = item.BlockSourceItem;
                    RestoreFileInfoItem blockInfo       = item.BLockItem;

                    // Both inputs are the TempDeltaRepository paths the copy thread wrote for the
                    // two block items.
                    string destPath             = blockSourceInfo.RestoreLocation;
                    string blockSourcePath      = blockSourceInfo.TempDeltaRepository;
                    string blockPath            = blockInfo.TempDeltaRepository;
                    // This is the same hash the copy thread used as the block source's id, so the
                    // completion event refers to that source file.
                    UInt64 sourceFileHash       = HashGenerator.uComputeHashForString(blockSourceInfo.FilePath);

                    // If no repository path was recorded, the source defaults to "DeltaCache"
                    // under the download cache folder, named by sourceFileHash. Path parts are
                    // joined with Platform.AppendBS.
                    if (String.IsNullOrEmpty(blockSourcePath))
                    {
                        blockSourcePath = _restoreWorker.Options.sDownloadCacheFolder;
                        blockSourcePath = Platform.AppendBS(blockSourcePath);
                        blockSourcePath += "DeltaCache";
                        blockSourcePath = Platform.AppendBS(blockSourcePath);
                        blockSourcePath += sourceFileHash.ToString();
                    }
                    // The block file's default name is sComputeHashForString applied to the
                    // decimal string of sourceFileHash, in the same DeltaCache folder.
                    if (String.IsNullOrEmpty(blockPath))
                    {
                        blockPath       = _restoreWorker.Options.sDownloadCacheFolder;
                        blockPath       = Platform.AppendBS(blockPath);
                        blockPath       += "DeltaCache";
                        blockPath       = Platform.AppendBS(blockPath);
                        blockPath       += HashGenerator.sComputeHashForString(sourceFileHash.ToString());
                    }

                    // It becomes true only after a successful merge has produced the destination;
                    // the finally block uses it to decide whether to delete partial output.
                    bool bXDeltaSuccess     = false;
                    // Set when no free name fits under MAX_PATH: the item is then reported failed
                    // once and abandoned before the merge.
                    bool bPathTooLong       = false;
                    // Changed only when the merge fails; exceptions are reported separately with
                    // COPYERR_FILE_DELTA.
                    RestoreErrors error     = RestoreErrors.NoError;

                    try
                    {
                        // Protecting restores from overwriting existing files
                        // This case happens when incremental file is restored close to another incremental File of the same name but different location
                        if (blockSourceInfo.UseLongPathAsDest)
                        {
                            int incrementalCount = 0;
                            bool exceedMaxPath = false;
                            string longPath = destPath;
                            while (File.Exists(longPath))
                            {
                                // Unlike the copy thread, candidates are built from destPath.
                                // destPath is not changed inside the loop, so every candidate is
                                // still built from the same base name.
                                string fileName = System.IO.Path.GetFileNameWithoutExtension(destPath);
                                string fileExt = System.IO.Path.GetExtension(destPath);
                                string fileLocation = System.IO.Path.GetDirectoryName(destPath);
                                // For example, "C:\d\b.dat" is tried as "C:\d\b(0).dat", then
                                // "C:\d\b(1).dat", until one does not exist.
                                longPath = Platform.AppendBS(fileLocation) + fileName + "(" + incrementalCount + ")" + fileExt;

                                // At or beyond MAX_PATH the item is reported failed once and
                                // abandoned. The continue below skips the merge and the cleanup of
                                // the cached inputs.
                                if (longPath.Length >= CoreStaticMembers.MAX_PATH)
                                {
                                    CoreStaticMembers.ologger.LogToFile("File path is larger than windows max path: " + longPath, LogActionStatus.Error, LogActionType.Error);
                                    eventXDeltaComplete(sourceFileHash, false, RestoreErrors.CONSTRUCTION_ERROR);
                                    bPathTooLong = true;
                                    break;
                                }
                                else
                                {
                                    incrementalCount++;
                                    exceedMaxPath = true;
                                }
                            }

                            if (bPathTooLong)
                                continue;

                            if (exceedMaxPath == true && (string.IsNullOrEmpty(longPath) == false))
                            {
                                // The chosen name is written back to the source item and the
                                // restore list, as the copy thread does.
                                blockSourceInfo.RestoreLocation = longPath;
                                destPath = longPath;
                                UInt64 fileHash = HashGenerator.uComputeHashForString(blockSourceInfo.FilePath);
                                _restoreWorker.AddOrUpdateItemInRestoreList(fileHash, blockSourceInfo, true);
                            }
                        }

                        // Get the directory of the file
                        string directory = Path.GetDirectoryName(destPath);

                        // The merge writes straight to destPath, so the folder must exist before
                        // MergeDeltaFiles runs.
                        if (!Directory.Exists(directory)) //Probably not necessary at this point
                        {
                            Directory.CreateDirectory(directory);
                        }

                        bool bSuccessInDelta;

                        // A new merge manager is created for each item; nothing is kept between
                        // items.
                        xdeltaManager deltaManager = new xdeltaManager();

                        // The worker's abort handle is passed along so that the merge can be told
                        // about an abort while it is running.
                        xdeltaManager.ErrorCodes ret = deltaManager.MergeDeltaFiles(blockSourcePath, blockPath, destPath, _restoreWorker.GetAbortHandle());
                        

                        // Success needs both ErrSuccess and an existing output file; an ErrSuccess
                        // return with no output counts as a failure.
                        bSuccessInDelta = (ret == xdeltaManager.ErrorCodes.ErrSuccess);

                        // The date and attributes come from the block item, using the same
                        // 5-attempt, 1 s-sleep retry pattern as the copy thread. A failure here
                        // does not clear the success flag.
                        if (bSuccessInDelta && File.Exists(destPath))
                        {
                            // Delta Success
                            bXDeltaSuccess = true;

                            int tries = 0;
                            bool success = false;
                            while (tries++ < 5 && !success)
                            {
                                try
                                {
                                    // Times are set before attributes for the same reason as in
                                    // the copy thread.
                                    File.SetLastWriteTimeUtc(destPath, blockInfo.ModDate);
                                    success = true;
                                }
                                catch (Exception el)
                                {
                                    success = false;
                                    CoreStaticMembers.ologger.LogToFile("Failed to Set file modification date: " + destPath, LogActionStatus.Error, LogActionType.Exception);
                                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + el.Message, LogActionStatus.Error, LogActionType.Exception);
                                    if (tries < 5)
                                    {
                                        Thread.Sleep(1000);
                                        CoreStaticMembers.ologger.LogToFile("Retrying setting file modification date " + tries);
                                    }
                                }
                            }
                            // The counters are reset so that the attribute step gets its own 5
                            // attempts.
                            success = false;
                            tries = 0;
                            while (tries++ < 5 && !success)
                            {
                                try
                                {
                                    // The block's attributes replace whatever the merge left on
                                    // the new file.
                                    File.SetAttributes(destPath, (FileAttributes)blockInfo.FileAttributes);
                                    success = true;
                                }
                                catch (Exception em)
                                {
                                    success = false;
                                    CoreStaticMembers.ologger.LogToFile("Failed to Set file attributes: " + destPath, LogActionStatus.Error, LogActionType.Exception);
                                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + em.Message, LogActionStatus.Error, LogActionType.Exception);
                                    if (tries < 5)
                                    {
                                        Thread.Sleep(1000);
                                        CoreStaticMembers.ologger.LogToFile("Retrying setting file attributes: " + tries);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // This covers both a non-success merge code and a missing output file.
                            bXDeltaSuccess = false;
                            error = RestoreErrors.COPYERR_FILE_DELTA;
                        }

                        // Both inputs are deleted whether the merge succeeded or not. If the first
                        // delete throws, the second is skipped and the failure is only logged.
                        try
                        {
                            // Delete the delta source file from the cache
                            CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + blockSourcePath);
                            File.Delete(blockSourcePath);
                            // Delete delta file in cache folder
                            CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + blockPath);
                            File.Delete(blockPath);
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogToFile( string.Format( "Failed to delete file in cache: {0} OR {1}" ,
                                blockSourcePath != null ? blockSourcePath : "" , blockPath != null ? blockPath : "" )
                                , LogActionStatus.Error, LogActionType.Exception);
                            CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Error, LogActionType.Exception);
                        }

                        // Reached for both success and merge failure; the event carries the source
                        // file's hash and the error chosen above.
                        eventXDeltaComplete(sourceFileHash, bXDeltaSuccess, error );
                    }
                    catch (Exception ex)
                    {
                        CoreStaticMembers.ologger.LogToFile("Exception while copying file: " + blockSourceInfo != null ? blockSourceInfo.RestoreLocation : string.Empty, LogActionStatus.Error, LogActionType.Exception);
                        CoreStaticMembers.ologger.LogToFile("Exception: " + ex.Message, LogActionStatus.Error, LogActionType.Exception);

                        // An exception from directory creation or the merge ends here, and the
                        // item is reported with COPYERR_FILE_DELTA.
                        eventXDeltaComplete(sourceFileHash, bXDeltaSuccess, RestoreErrors.COPYERR_FILE_DELTA );

                    }
                    finally
                    {
                        // Partial merge output is removed on any failure. An item abandoned for a
                        // too-long name never merged, and its destPath is an existing file.
                        if (item != null && bXDeltaSuccess == false && bPathTooLong == false)
                        {
                            if (File.Exists(destPath))
                            {
                                try
                                {
                                    CoreStaticMembers.ologger.LogToFile("Deleting file in cache: " + destPath);
                                    // Removes output the merge may have partly written, so that a
                                    // failed item leaves no file at the restore location.
                                    File.Delete(destPath);
                                }
                                catch (Exception eo)
                                {
                                    CoreStaticMembers.ologger.LogToFile("Failed to delete file in cache: " + (destPath ?? ""), LogActionStatus.Error, LogActionType.Exception);
                                    CoreStaticMembers.ologger.LogToFile("Exception Message: " + eo.Message, LogActionStatus.Error, LogActionType.Exception);
                                }
                            }
                        }
                    }
                }

                // Checked after each drain so that the thread stops promptly once the worker is
                // aborted.
                if (_restoreWorker.IsWorkerAborted() == true)
                    break;
            }

            // Cleared on normal exit so IsProcessingFile reads false once this thread has stopped.
            _bIsXDeltaProcessingFile = false;
        }
        #endregion

        #region Copy Operations

        /// <summary>
        /// Copy a given ranged file from a given location, to the cache folder, its being appended to a _chunk file
        /// </summary>
        /// <param name="fileInfo">CopyFileInfo structure containing the _chunk location</param>
        /// <param name="bCopyToFinalDestination">
        /// This determines if the _chunk copy operation has finished, and the file should be moved from the _chunkcache folder to the final destination
        /// </param>
        /// <param name="FinalSource">New source location</param>
        /// <returns>TRUE or FALSE</returns>
        private bool CopyChunk(ref CopyFileInfo fileInfo, ref bool bCopyToFinalDestination, ref string FinalSource)
        {
            // Writes one downloaded chunk into the per-file assembly file at StartRange, adds its
            // length to FillSize, and sets bCopyToFinalDestination once FillSize reaches
            // CompressedSize. The assembly path is returned through FinalSource. A failed attempt
            // is retried up to 5 times with a 500 ms pause.
            CoreStaticMembers.ologger.LogToFile("Copy Range File:: ENTER ::");

            // Copy file bit by bit
            FileStream inStream         = null;
            // The streams are declared outside the attempt loop so that the catch can close
            // whatever the failed attempt opened.
            FileStream outStream        = null;
            bool bSuccess               = false;
            int tries                   = 0;
            do
            {
                try
                {
                    // The assembly file sits in the chunk's folder and is named after FileId. For
                    // example, FileId 42 with a chunk at "C:\cache\c1" gives "C:\cache\42.zlztmp".
                    string chunkDestination = Path.GetDirectoryName(fileInfo.FileSource);
                    if (string.IsNullOrEmpty(chunkDestination) == false)
                    {
                        chunkDestination = Path.Combine(chunkDestination, fileInfo.FileId.ToString());
                        chunkDestination += _sTempExtension;
                    }
                    else
                    {
                        // A chunk path with no folder part cannot locate its assembly file. The
                        // throw counts as a failed attempt and is retried.
                        throw new Exception("Failed to determine the range destination for file: " + fileInfo.FileSource);
                    }

                    // First time, prepare the file, create it on the stream level
                    if (fileInfo.FillSize == 0)
                    {
                        // An existing assembly file is reused without being truncated, so chunks
                        // already written into it remain.
                        if (File.Exists(chunkDestination) == false)
                        {
                            CoreStaticMembers.ologger.LogToFile(string.Format("Creating File: {0} for the first time (Reserving space in cache)", chunkDestination));
                            FileStream stream = new FileStream(chunkDestination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);
                            stream.Seek(0, SeekOrigin.Begin);
                            // The file is given its full length up front, so each chunk can be
                            // written at its own offset.
                            stream.SetLength((long)(fileInfo.CompressedSize));
                            stream.Close();
                        }

                        // Create the file in the destination location, if it does not already exist
                        try
                        {
                            string finalFile = fileInfo.FileDestination + _sTempExtension;
                            if (File.Exists(finalFile) == false)
                            {
                                CoreStaticMembers.ologger.LogToFile(string.Format("Creating File: {0} for the first time (Reserving space in final destination)", finalFile));
                                // The staging file reserves TotalSize bytes on the destination
                                // drive. The extracted data is written into it later by CopyFile.
                                FileStream stream = new FileStream(finalFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);
                                stream.Seek(0, SeekOrigin.Begin);
                                stream.SetLength((long)(fileInfo.TotalSize));
                                stream.Close();
                            }
                        }
                        catch (Exception setLengthEx)
                        {
                            // Failing to reserve space is only logged; CopyFile later opens the
                            // staging file with OpenOrCreate anyway.
                            CoreStaticMembers.ologger.LogException("Failed to reserve space on destination drive for file: " + fileInfo.FileDestination);
                            CoreStaticMembers.ologger.LogException("Exception Message: ", setLengthEx);
                        }
                    }
                    else
                    {
                        // Later chunks need the assembly file that the first chunk created;
                        // without it the chunk fails and is retried until attempts run out.
                        if (File.Exists(chunkDestination) == false)
                        {
                            throw new Exception("The temp file has been deleted. Unable to continue restore of file: " + fileInfo.FileDestination);
                        }
                    }

                    CoreStaticMembers.ologger.LogToFile("Starting the copy process");
                    CoreStaticMembers.ologger.LogToFile( "Range Start: " + fileInfo.StartRange.ToString() );
                    CoreStaticMembers.ologger.LogToFile( "Range End: " + fileInfo.EndRange.ToString() );

                    CoreStaticMembers.ologger.LogToFile(string.Format("Copying from: \"{0}\" to \"{1}\"", fileInfo.FileSource, chunkDestination));

                    // The whole chunk file is copied, so its length, not the EndRange value,
                    // decides how many bytes are written.
                    inStream                    = new FileStream(fileInfo.FileSource, FileMode.Open, FileAccess.Read, FileShare.Read, _nCopyBufferSize, FileOptions.SequentialScan);
                    // ReadWrite sharing lets other chunk writes and the reservation step open the
                    // same assembly file.
                    outStream                   = new FileStream(chunkDestination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);

                    // Seeking to StartRange places the chunk at its offset, so chunks may arrive
                    // in any order.
                    outStream.Seek((long)fileInfo.StartRange, SeekOrigin.Begin);

                    byte[] buffer               = new byte[_nCopyBufferSize];
                    int nCountRead              = 0;
                    UInt64 nCountCopied         = 0;

                    // Progress is reported per block as half of this chunk's bytes copied so far,
                    // rounded up, against TotalSize. For example, 2097152 bytes copied is reported
                    // as 1048576. The count covers only this chunk, not FillSize.
                    while( (nCountRead = inStream.Read( buffer , 0 , buffer.Length )) > 0 )
                    {
                        outStream.Write( buffer , 0 , nCountRead );
                        nCountCopied += (UInt64)nCountRead;

                        // Notify main process that copy progresses
                        eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, (ulong)Math.Ceiling(nCountCopied * 0.5));

                        // A fresh buffer is allocated for every block read.
                        buffer = new byte[ _nCopyBufferSize ];

                        // The abort exception is caught below, and the loop condition then sees
                        // the abort and ends the retries with false.
                        if (_restoreWorker.IsWorkerAborted() == true)
                            throw new Exception("Copy aborted by user");
                    }

                    // The streams are closed before FillSize is updated, so the assembly file is
                    // fully written before it can be treated as complete.
                    if (inStream != null) inStream.Close();
                    if (outStream != null) outStream.Close();

                    // The count is added only after a full successful copy. A retry reopens the
                    // chunk from its start, so its bytes are counted once.
                    fileInfo.FillSize += nCountCopied;

                    // Completion means FillSize exactly equals CompressedSize, as checked by
                    // IsRangeFileCompleted.
                    if (IsRangeFileCompleted(fileInfo))
                    {
                        CoreStaticMembers.ologger.LogToFile("Ranegd file has completed, time to move to the final destination");
                        // Only set to true here; the caller's initial false stands for incomplete
                        // chunks.
                        bCopyToFinalDestination = true;
                    }

                    // The assembly path is returned for every successful chunk. CopyFile uses it
                    // only when the file is complete.
                    FinalSource = chunkDestination;

                    CoreStaticMembers.ologger.LogToFile("Copy range operation was successful");
                    CoreStaticMembers.ologger.LogToFile("Chunk Source: " + fileInfo.FileSource);
                    CoreStaticMembers.ologger.LogToFile("Chunk Size: " + nCountCopied.ToString());
                    CoreStaticMembers.ologger.LogToFile("Original File: " + fileInfo.FileDestination);
                    CoreStaticMembers.ologger.LogToFile("Final Source: " + FinalSource);

                    bSuccess = true;
                }
                catch (Exception ex)
                {
                    // Each failed attempt resets the outputs below, so a failure never passes back
                    // a partial result.
                    CoreStaticMembers.ologger.LogException("Exception while copying range file: " + fileInfo.FileSource);
                    CoreStaticMembers.ologger.LogException("Exception message: ", ex);

                    if (inStream != null) inStream.Close();
                    if (outStream != null) outStream.Close();

                    // reset this value, we KNOW something wrong happened
                    bSuccess = false;

                    bCopyToFinalDestination = false;
                    FinalSource = "";
                    tries++;
                    // The pause comes before the next attempt. The loop runs at most 5 attempts
                    // and stops early on success or abort.
                    Thread.Sleep(500);
                }

            } while (tries < 5 && _restoreWorker.IsWorkerAborted() == false && !bSuccess);


            // On success FillSize has grown by the chunk length. On failure it is unchanged by
            // that attempt.
            return bSuccess;
        }

        /// <summary>
        /// This function determines if a given ranged file has completed its restore and is ready to be moved to its final destination
        /// </summary>
        /// <param name="fileInfo">CopyFileInfo class containing the data about the file to restore</param>
        /// <returns>True if the file completed, when the file size matches the fill size. else, False is returned</returns>
        private bool IsRangeFileCompleted( CopyFileInfo fileInfo )
        {
            // Exact equality: with CompressedSize 3145728, only a FillSize of exactly 3145728
            // counts as complete, and any other total, higher or lower, does not.
            return fileInfo.FillSize == fileInfo.CompressedSize;
        }

        /// <summary>
        /// Copy a single file to its destination from where it was downloaded from the cloud to the required restore location
        /// </summary>
        /// <param name="fileInfo">CopyFileInfo structure contianing source and destination paths, file properties, encryption status</param>
        /// <param name="error">This is an output argument that will contain the error flag if anything goes raning during this operation</param>
        /// <returns>TRUE or FALSE</returns>
        public bool CopyFile( ref CopyFileInfo fileInfo , ref RestoreErrors error )
        {
            // Ensures the destination folder exists, then handles a ranged chunk or proceeds to a
            // full copy. It deletes any existing destination, then unzips or streams the source
            // into FinalDestination. For a completed ranged file, the staging file is then moved
            // onto the destination. The result is returned as a bool, and the reason through
            // error.
            FileStream inStream                 = null;
            FileStream outStream                = null;
            CrcCalculatorStream crcCheckStream  = null;

            try
            {
                // Make sure the destination folder(s) exist
                InsureDirectoryExistence( fileInfo.FileDestination );

                // Checking if it is a _chunk file first
                bool bCopiedToFinalDest = false;
                // CopiedSrc receives the assembly path from CopyChunk. It is also used in the log
                // message if the final move fails.
                string CopiedSrc = string.Empty;
                string FinalDestination = fileInfo.FileDestination;

                if( fileInfo.IsRangedFile )
                {
                    // fileInfo is passed by reference so that CopyChunk's FillSize update reaches
                    // the feeder, which stores it in the restore list.
                    bool bChunkSuccess = CopyChunk( ref fileInfo , ref bCopiedToFinalDest , ref CopiedSrc );

                    eventCopyChunkComplete( fileInfo.OffsetID , bChunkSuccess , bChunkSuccess == true ? RestoreErrors.NoError : RestoreErrors.CHUNK_DOWNLOAD_FAILURE );
                    if (bChunkSuccess == true && bCopiedToFinalDest == false)
                    {
                        // _chunk copied successfully, and we dont need to start file restore because its not complete!
                        CoreStaticMembers.ologger.LogToFile(string.Format("Range: {0} to {1} was restored successfully", fileInfo.StartRange, fileInfo.EndRange));

                        // An incomplete file counts as a successful copy of this chunk; extraction
                        // waits for the last chunk.
                        error = RestoreErrors.NoError;

                        // processing complete for this file
                        return true;
                    }
                    else
                    {
                        if (!bChunkSuccess)
                        {
                            CoreStaticMembers.ologger.LogError("Failed to copy ranged file");

                            error = RestoreErrors.CHUNK_DOWNLOAD_FAILURE;
                            return false;
                        }
                        else
                        {
                            // Use the temp complete _chunk file as source file;
                            fileInfo.FileSource = CopiedSrc;

                            // Use the _chunk cache file as the destination
                            FinalDestination = fileInfo.FileDestination + _sTempExtension;

                            // From here on the assembled compressed file is the source, and the
                            // staging file reserved by CopyChunk is the target.
                            CoreStaticMembers.ologger.LogToFile(string.Format("Ranged File: \"{0}\" was completed.... Time to move it to the file destination", FinalDestination));
                            CoreStaticMembers.ologger.LogToFile("Copy Source: " + fileInfo.FileSource);
                            CoreStaticMembers.ologger.LogToFile("Copy Destination: " + FinalDestination);
                        }
                    }
                }

                // The old destination is removed because the output stream is opened with
                // OpenOrCreate, which does not truncate. A longer old file would otherwise keep
                // its trailing bytes.
                if (File.Exists(fileInfo.FileDestination))
                {
                    int tries       = 0;
                    bool success    = false;
                    // Up to 5 delete attempts with no pause between them. A file that still exists
                    // after a delete counts as a failed attempt.
                    while (tries++ < 5 && !success)
                    {
                        try
                        {
                            File.Delete(fileInfo.FileDestination);

                            if (File.Exists(fileInfo.FileDestination))
                                throw new Exception("Failed deleting file: " + fileInfo.FileDestination);
                            success = true;
                        }
                        catch (Exception ex)
                        {
                            CoreStaticMembers.ologger.LogException("Failed deleting old file in destination", ex);
                        }
                    }

                    // If the old file cannot be removed, the copy stops with EXCEPTION and no new
                    // data is written.
                    if (success == false)
                    {
                        CoreStaticMembers.ologger.LogError("Failed to copy file: " + fileInfo.FileDestination + "Failed deleting file in destination");
                        error = RestoreErrors.EXCEPTION;
                        return false;
                    }

                }

                // Compressed sources are read with the DotNetZip ZipInputStream, and only the
                // first entry is extracted; any later entries are ignored.
                if( fileInfo.IsCompressed )
                {
                    CoreStaticMembers.ologger.LogToFile("File is compressed");

                    // A Bug in .net framework tries to write to destination file when zip read fails, causing file locks
                    // Therefore, attempt to unzip multiple times
                    bool success        = false;
                    // Up to 5 extraction attempts with a 500 ms pause after each failure. An abort
                    // stops retrying.
                    int tries           = 0;

                    string LastExceptionMessage = string.Empty;

                    do
                    {
                        try
                        {
                            System.Diagnostics.Debug.Print("\n\nRestoreCopyManager.CopyFile ==> Now Decompress File : {0} into {1}", fileInfo.FileSource, FinalDestination);

                            // The compressed file is opened with ReadWrite sharing so that it can
                            // be read while other handles to it are open.
                            FileStream compFile = new FileStream(fileInfo.FileSource, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );

                            using (ZipInputStream zipStream = new ZipInputStream(compFile))
                            {
                                // The password is set only for encrypted items, once the first
                                // entry has been positioned.
                                ZipEntry zipEntry = zipStream.GetNextEntry();
                                if (fileInfo.IsEncrypted)
                                    zipStream.Password = fileInfo.EncryptionPassword;

                                System.Diagnostics.Debug.Print( "RestoreCopyManager.CopyFile ==> Open {0} stream For Writing", FinalDestination );

                                byte[] bufferRead = new byte[_nCopyBufferSize];
                                int nCountRead = 0;

                                UInt64 nCountCopied = 0;

                                // On a retry the same target is reopened with OpenOrCreate, so the
                                // new attempt overwrites from the start without truncating.
                                outStream = new FileStream(FinalDestination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);

                                System.Diagnostics.Debug.Print("RestoreCopyManager.CopyFile ==> Read {0} bytes from Zip Stream of {1}", bufferRead.Length, fileInfo.FileSource );

                                // For ranged files, progress is reported as half of the bytes
                                // extracted, rounded up. Whole files report the actual count.
                                while ((nCountRead = zipStream.Read(bufferRead, 0, bufferRead.Length)) > 0)
                                {
                                    System.Diagnostics.Debug.Print("RestoreCopyManager.CopyFile ==>  {0} bytes were read from Zip Stream of {1}", nCountRead, fileInfo.FileSource);

                                    outStream.Write(bufferRead, 0, nCountRead);
                                    nCountCopied += (UInt64)nCountRead;

                                    UInt64 ncompute = nCountCopied;

                                    if ( fileInfo.IsRangedFile )
                                    {
                                        ncompute = (ulong)Math.Ceiling(ncompute * 0.5);
                                    }

                                    eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, ncompute );

                                    // A fresh buffer is allocated for every block read.
                                    bufferRead = new byte[ _nCopyBufferSize ];

                                    if (_restoreWorker.IsWorkerAborted() == true)
                                        throw new Exception("Copy aborted by user");
                                }

                                if (crcCheckStream != null ) crcCheckStream.Close();
                                if (outStream != null ) outStream.Close();

                                System.Diagnostics.Debug.Print("RestoreCopyManager.CopyFile ==>  Close both streams");

                                // A final report of TotalSize marks the file as complete
                                // regardless of the exact bytes written.
                                eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, fileInfo.TotalSize);

                                success = true;
                            }

                            // Reached only when extraction did not throw; a failed attempt leaves
                            // compFile to the retry loop.
                            if (compFile != null) compFile.Close();
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.Print("--- Exception in RestoreCopyManager.CopyFile ==>  {0}" , ex);

                            CoreStaticMembers.ologger.LogException("Exception while unzipping file");
                            CoreStaticMembers.ologger.LogException("Exception Message: ", ex);

                            if (outStream != null) outStream.Close();

                            success = false;
                            tries++;
                            CoreStaticMembers.ologger.LogToFile("Unzip Retries: " + tries);
                            LastExceptionMessage = ex.Message;
                            // LastExceptionMessage keeps only the most recent failure, and it goes
                            // into the exception thrown after the last attempt.
                            Thread.Sleep(500);
                        }

                    } while (_restoreWorker.IsWorkerAborted() == false && success == false && tries < 5);

                    // After all attempts fail without an abort, the source is copied to a "Failed
                    // extract" folder on the desktop, and the copy then fails with EXCEPTION
                    // through the outer catch.
                    if (success == false && _restoreWorker.IsWorkerAborted() == false )
                    {
                        // Copy the downloaded file to the desktop for inspection
                        try
                        {
                            string fileName = Path.GetFileName(fileInfo.FileSource);
                            if (string.IsNullOrEmpty(fileName) == false)
                            {
                                String desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                                desktop = Path.Combine(desktop, "Failed extract");
                                if (!Directory.Exists(desktop)) Directory.CreateDirectory(desktop);
                                desktop = Path.Combine(desktop, fileName);
                                // File.Copy does not overwrite, so an earlier file with the same
                                // name makes it throw; that failure is only logged.
                                File.Copy(fileInfo.FileSource, desktop);
                            }
                            else
                            {
                                CoreStaticMembers.ologger.LogError("Cannot resolve temp source path: " + fileInfo.FileSource);
                            }

                        }
                        catch (Exception desktopEx)
                        {
                            CoreStaticMembers.ologger.LogException("Failed copying file to desktop: " + fileInfo.FileSource);
                            CoreStaticMembers.ologger.LogException("Exception message: ", desktopEx);
                        }

                        CoreStaticMembers.ologger.LogToFile(LastExceptionMessage, LogActionStatus.Error, LogActionType.Exception);
                        throw new Exception("Failed to restore file: " + fileInfo.FileDestination + " Last exception message: " + LastExceptionMessage);
                    }
                }
                else
                {
                    // Uncompressed sources are copied byte for byte, reporting the running byte
                    // count as progress after each block.
                    inStream = new FileStream(fileInfo.FileSource, FileMode.Open, FileAccess.Read, FileShare.Read, _nCopyBufferSize, FileOptions.SequentialScan);
                    outStream = new FileStream(FinalDestination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, _nCopyBufferSize);

                    byte[] buffer           = new byte[_nCopyBufferSize];
                    int nCountRead          = 0;
                    UInt64 nCountCopied     = 0;

                    while ( (nCountRead = inStream.Read( buffer , 0 , buffer.Length )) > 0 )
                    {
                        outStream.Write( buffer , 0 , nCountRead );
                        nCountCopied += (UInt64)nCountRead;
                        eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, nCountCopied);

                        buffer = new byte[ _nCopyBufferSize ];

                        if (_restoreWorker.IsWorkerAborted() == true)
                            throw new Exception("Copy aborted by user");
                    }

                    // The final progress event reports the full TotalSize.
                    eventCopyProgress(fileInfo.FileId, fileInfo.TotalSize, fileInfo.TotalSize);

                    // Close the file streams
                    try 
                    {
                        // Each stream is set to null after closing, so the outer catch does not
                        // close it a second time.
                        if (inStream != null)
                        {
                            inStream.Close();
                            inStream.Dispose();
                            inStream = null;
                        }
                        if (outStream != null)
                        {
                            outStream.Close();
                            outStream.Dispose();
                            outStream = null;
                        }
                    }
                    catch (Exception closeEx)
                    {
                        System.Diagnostics.Debug.Print("Dalvonia.RestoreCopyManager.CopyFile {0} flat file. Exception : {1}", fileInfo.FileSource, closeEx.Message );
                    }
                }

                // The temp file is moved into place. The old destination is deleted first because
                // File.Move fails if the target exists. This allows up to 10 attempts with a 2 s
                // sleep after each failed one, and stops as soon as the destination exists. If it
                // still does not exist at the end, the copy fails.
                if (fileInfo.IsRangedFile & bCopiedToFinalDest == true)
                {
                    // Move from cache to the final destination
                    int tries = 0;

                    // Covers the case where the destination still exists after the delete, for
                    // example because it is locked; each failed move is logged before the pause.
                    do
                    {
                        try
                        {
                            // This second delete covers a destination that appeared after the
                            // earlier delete step, since File.Move does not overwrite.
                            File.Delete(fileInfo.FileDestination);
                            CoreStaticMembers.ologger.LogToFile(string.Format("File {0} >>>>> {1}", FinalDestination, File.Exists(FinalDestination) ? "true" : "false"));
                            CoreStaticMembers.ologger.LogToFile(string.Format("Moving File: {0} to {1}", FinalDestination, fileInfo.FileDestination));
                            // Moves the staging file written by the extract loop; the assembly
                            // file itself is deleted later by the feeder.
                            File.Move(FinalDestination, fileInfo.FileDestination);
                        }
                        catch (Exception moveEx)
                        {
                            CoreStaticMembers.ologger.LogException(string.Format("Failed to finalize file rename file from: {0} to {1}", FinalDestination, fileInfo.FileDestination));
                            CoreStaticMembers.ologger.LogException("Exception Message: ", moveEx);
                            Thread.Sleep(2000);
                        }
                        // Counted for every attempt, successful or not; the loop ends once the
                        // destination exists.
                        tries++;
                    } while (tries < 10 && File.Exists(fileInfo.FileDestination) == false);


                    if (File.Exists(fileInfo.FileDestination) == false)
                    {
                        // After 10 attempts the staging file may still be in place. The feeder's
                        // failure cleanup then deletes it.
                        CoreStaticMembers.ologger.LogError("Failed renaming file from: " + CopiedSrc + "to: " + fileInfo.FileDestination );
                        error = RestoreErrors.EXCEPTION;
                        return false;
                    }
                }

            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Exception during copy/extract: " + fileInfo.FileDestination, LogActionStatus.Error, LogActionType.Exception);
                CoreStaticMembers.ologger.LogToFile("Exception Message: " + ex.Message, LogActionStatus.Error, LogActionType.Exception);
                if (crcCheckStream != null) crcCheckStream.Close();
                if (inStream != null) inStream.Close();
                if (outStream != null) outStream.Close();

                // Any exception in this method is returned as EXCEPTION with false rather than
                // propagated; the streams that were open have been closed above.
                error = RestoreErrors.EXCEPTION;
                return false;
            }

            // Reaching this point means the copy or extract finished. For a ranged file it also
            // means the move succeeded.
            error = RestoreErrors.NoError;
            return true;
        }

        #endregion
    }
}
