namespace ChunkSizeCalculator
{
    /// <summary>
    /// Picks the upload chunk size for very large files: a ten-thousandth of the file, rounded
    /// up to whole megabytes and kept at most MaxChunkSize. Files under 10 GB get 0, which tells
    /// the caller to keep the configured chunk size.
    /// </summary>
    public class ChunkSizeCalculator
    {
        private const ulong MegaByte = 1024 * 1024;
        private const ulong MaxChunkSize = 16 * MegaByte;
        private const ulong ChunksPerFile = 10000;

        private static ChunkSizeCalculator oInstance;
        private static readonly object oInstanceLock = new object();

        private ChunkSizeCalculator()
        {
        }

        public static ChunkSizeCalculator Instance()
        {
            lock (oInstanceLock)
            {
                if (oInstance == null)
                    oInstance = new ChunkSizeCalculator();
                return oInstance;
            }
        }

        public int GetChunkSize(ulong uUncompressedSize)
        {
            ulong uRaw = uUncompressedSize / ChunksPerFile;
            if (uRaw < MegaByte)
                return 0;
            ulong uRounded = ((uRaw + MegaByte - 1) / MegaByte) * MegaByte;
            return (int)(uRounded > MaxChunkSize ? MaxChunkSize : uRounded);
        }
    }
}
