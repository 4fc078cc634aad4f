/*
 * Holds the metadata of a deleted file for versioning: sizes, content hash, cost, modification
 * date, flags and two path hashes. The server-side path hash is derived per platform. On Mac the
 * constructor hashes the path prefixed with "HD", and elsewhere it takes the supplied hash. On
 * Unix the property setters recompute it from the "0/"-prefixed path whenever the path or path
 * hash is assigned, so the order of assignments decides the value sPathHashOnServer ends with.
 */
using System.Diagnostics;

namespace Dalvonia.Versioning
{
    public class DeletedFile
    {
        private string _sFilePath;
        private string _sPathHash;
        public long lCompressedSize;
        public long lUnCompressedSize;
        public string sFileHash;
        public long lFileCost;
        public long lModificationDate;
        public ulong lFileFLags;
        /// <summary>
        /// Path hash in its server form; written by the constructor and, on Unix, overwritten by
        /// the sFilePath and sPathHash setters.
        /// </summary>
        public string sPathHashOnServer;

        /// <summary>
        /// On Unix, every non-null path assignment recomputes sPathHashOnServer from the path
        /// prefixed with "0/" (the upload's destination form), so "/a/b.txt" is hashed as "0//a/b.txt". A null path leaves the
        /// server hash untouched.
        /// </summary>
        public string sFilePath
        {
            get
            {
                return _sFilePath;
            }
            set
            {
                _sFilePath = value;
                if (Platforms.Platform.IsNixRunning() && _sFilePath != null)
                {
                    string sPrefixedPath = _sFilePath.Insert(0, "0/");
                    sPathHashOnServer = HashGenerator.sComputeHashForString(sPrefixedPath).ToString();
                    Debug.Print("DeletedFile.sFilePath Reset to {0}, hence, Path Hash onserver for {1} was set to {2}",
                        _sFilePath, sPrefixedPath, sPathHashOnServer);
                }
            }
        }

        /// <summary>
        /// On Unix this also refreshes sPathHashOnServer from the current path, so assigning it
        /// after the path keeps the two in step.
        /// </summary>
        public string sPathHash
        {
            get
            {
                return _sPathHash;
            }
            set
            {
                _sPathHash = value;
                if (Platforms.Platform.IsNixRunning() && _sFilePath != null)
                {
                    string sPrefixedPath = _sFilePath.Insert(0, "0/");
                    sPathHashOnServer = HashGenerator.sComputeHashForString(sPrefixedPath).ToString();
                    Debug.Print("DeletedFile.sPathHash Reset to {0}, hence, Path Hash onserver for {1} was set to {2}",
                        _sPathHash, sPrefixedPath, sPathHashOnServer);
                }
            }
        }

        /// <summary>
        /// Leaves every field at its default; on Unix, assigning sFilePath afterwards is what fills
        /// sPathHashOnServer.
        /// </summary>
        public DeletedFile()
        {
        }

        public DeletedFile(string _sFilePath, string _sPathHash, long _lCompressedSize, long _lUnCompressedSize, string _sFileHash, long _lFileCost, long _lModificationDate, ulong flags)
        {
            // On Mac, _sFilePath must be non-null, because Insert is called on it directly.
            if (Platforms.Platform.IsMacRunning())
            {
                sFilePath = _sFilePath;
                string sPrefixedPath = _sFilePath.Insert(0, "HD");
                sPathHashOnServer = HashGenerator.sComputeHashForString(sPrefixedPath).ToString();
                Debug.Print("DeletedFile.Constructor entered Path Hash onserver for {0} was set to {1}",
                    sPrefixedPath, sPathHashOnServer);
            }
            else
            {
                // On Unix this setter call computes the "0/" hash, the next line replaces it with
                // the supplied _sPathHash, and the sPathHash assignment below recomputes the "0/"
                // hash, so with a non-null path that hash is what remains.
                sFilePath = _sFilePath;
                sPathHashOnServer = _sPathHash;
            }
            Debug.Print("\n\nVersioningManager::DeleteFile object Created with file Path : {0} and calculated path Hash (may be prefexed with HD): {1}, PathHashOnServer {2}",
                _sFilePath, _sPathHash, sPathHashOnServer);
            // Assigned after sPathHashOnServer is set, so on Unix with a non-null path it
            // overrides the value either branch chose above.
            sPathHash = _sPathHash;
            lCompressedSize = _lCompressedSize;
            lUnCompressedSize = _lUnCompressedSize;
            sFileHash = _sFileHash;
            lFileCost = _lFileCost;
            lModificationDate = _lModificationDate;
            lFileFLags = flags;
        }
    }
}
