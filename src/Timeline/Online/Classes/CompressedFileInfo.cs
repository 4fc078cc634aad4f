namespace Timeline.Online.Classes
{
    /// <summary>
    /// Where an on-the-fly compressed upload stands: the compressed position, the source bytes
    /// read so far and the next chunk number, with the hash of the file they belong to.
    /// </summary>
    public class CompressedFileInfo
    {
        public string _sFileSource;
        public long _nCompressedPosition;
        public long _nBytesRead;
        public int _nCompressedChunckOffset;
        public string _sFileHash;

        public CompressedFileInfo(string sFileSource, long nCompressedPosition, long nBytesRead, int nChunkNumber, string sFileHash)
        {
            _sFileSource = sFileSource;
            _nCompressedPosition = nCompressedPosition;
            _nBytesRead = nBytesRead;
            _nCompressedChunckOffset = nChunkNumber;
            _sFileHash = sFileHash;
        }
    }
}
