using System;
using System.IO;
using Ionic.Zip;
using Ionic.Zlib;

namespace Timeline.Online.Classes
{
    /// <summary>
    /// Compresses one file into a zip archive (one entry) while it is read, so the upload can
    /// send the archive chunk by chunk. The archive is written to oCompressedOutputStream; the
    /// uploader cuts sent chunks off its front and keeps the rest. After every sent chunk the
    /// position is kept in a state file beside the file's .gsxml, for a later resume.
    /// </summary>
    public class OntheflyZipStreamClass
    {
        private const string sStateFileExtension = ".otfstate";

        public MemoryStream oCompressedOutputStream;

        private ZipOutputStream oZipStream;

        public OntheflyZipStreamClass(bool bCompress, string sFileName)
        {
            oCompressedOutputStream = new MemoryStream();
            // The sink cannot seek, so the archive carries its sizes after the data and never
            // goes back to bytes that may already have been sent.
            oZipStream = new ZipOutputStream(new CompressedSink(this), true);
            oZipStream.ParallelDeflateThreshold = -1;
            oZipStream.CompressionLevel = bCompress ? CompressionLevel.Default : CompressionLevel.None;
            string sEntryName = string.IsNullOrEmpty(sFileName) ? "file" : Path.GetFileName(sFileName);
            oZipStream.PutNextEntry(string.IsNullOrEmpty(sEntryName) ? "file" : sEntryName);
        }

        public void vCompress(byte[] arrBuffer, int nCount)
        {
            oZipStream.Write(arrBuffer, 0, nCount);
        }

        /// <summary>
        /// Ends the archive: the entry's sizes and the central directory are written at the
        /// current position of oCompressedOutputStream.
        /// </summary>
        public void vCloseCompressedStream()
        {
            oZipStream.Close();
        }

        public void vClear()
        {
            oCompressedOutputStream.SetLength(0);
        }

        /// <summary>
        /// Restarts the compressed stream with the bytes of oRemaining from nPosition on. When
        /// the chunk before them was sent, the state is kept for a resume.
        /// </summary>
        public void vResetZipMemoryStream(int nPosition, MemoryStream oRemaining, CompressedFileInfo oInfo, bool bSent)
        {
            byte[] arrRemaining = oRemaining.ToArray();
            oCompressedOutputStream.SetLength(0);
            oCompressedOutputStream.Write(arrRemaining, nPosition, arrRemaining.Length - nPosition);
            if (bSent && oInfo != null)
            {
                try
                {
                    File.WriteAllText(sGetStateFilePath(oInfo._sFileSource), oInfo._sFileHash + "|" + oInfo._nCompressedChunckOffset + "|"
                        + oInfo._nCompressedPosition + "|" + oInfo._nBytesRead);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Reads the kept state of a file. Without one, the info says chunk 0 and an empty hash,
        /// so the upload starts from the beginning.
        /// </summary>
        public MemoryStream oReadRemaingFromDisk(string sSource, out CompressedFileInfo oInfo)
        {
            oInfo = new CompressedFileInfo(sSource, 0, 0, 0, string.Empty);
            try
            {
                string sStateFile = sGetStateFilePath(sSource);
                if (File.Exists(sStateFile))
                {
                    string[] arrState = File.ReadAllText(sStateFile).Split('|');
                    oInfo = new CompressedFileInfo(sSource, Convert.ToInt64(arrState[2]), Convert.ToInt64(arrState[3]), Convert.ToInt32(arrState[1]), arrState[0]);
                }
            }
            catch (Exception)
            {
                oInfo = new CompressedFileInfo(sSource, 0, 0, 0, string.Empty);
            }
            return new MemoryStream();
        }

        public void vDeleteStateFilesOnComplete(string sSource)
        {
            try
            {
                string sStateFile = sGetStateFilePath(sSource);
                if (File.Exists(sStateFile))
                    File.Delete(sStateFile);
            }
            catch (Exception)
            {
            }
        }

        private static string sGetStateFilePath(string sSource)
        {
            return Path.Combine(Dalvonia.Settings.GetInstance()._DalvoniaPaths.BackupCacheDirectory, sSource + sStateFileExtension);
        }

        /// <summary>
        /// A write-only stream that appends to the owner's current compressed stream.
        /// </summary>
        private class CompressedSink : Stream
        {
            private readonly OntheflyZipStreamClass oOwner;
            private long lWritten;

            public CompressedSink(OntheflyZipStreamClass oStreamOwner)
            {
                oOwner = oStreamOwner;
            }

            public override bool CanRead { get { return false; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return true; } }
            public override long Length { get { return lWritten; } }

            public override long Position
            {
                get { return lWritten; }
                set { throw new NotSupportedException(); }
            }

            public override void Write(byte[] arrBuffer, int nOffset, int nCount)
            {
                oOwner.oCompressedOutputStream.Write(arrBuffer, nOffset, nCount);
                lWritten += nCount;
            }

            public override void Flush()
            {
            }

            public override int Read(byte[] arrBuffer, int nOffset, int nCount)
            {
                throw new NotSupportedException();
            }

            public override long Seek(long lOffset, SeekOrigin eOrigin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long lLength)
            {
                throw new NotSupportedException();
            }
        }
    }
}
